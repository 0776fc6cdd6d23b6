/*
 * Talks to the agent's REST endpoints under api/package, api/job, api/status, api/log and
 * api/version, sending the Basic credentials built in the constructor. Each public method logs its
 * input and makes one request through the JsonAwareWebClient base. Any failure is rethrown as a
 * plain Exception whose message names this class, the original exception type and its message,
 * with the original kept as InnerException. Job results pass through FinishDeserialization so that
 * their InputData becomes a typed CreatePackageArgs whenever the conversion succeeds.
 */
using lw.system.net;
using lw.log;
using lw.system.job_management;
using fpa_model;
using System;
using System.Collections.Generic;
using lw.system.text.json;
using System.Text.Json;
using System.Text;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace agent_client.Internal
{
    class AgentWebClient : JsonAwareWebClient
    {
        private const string PackageRelativeUrl = "api/package";
        private const string JobRelativeUrl = "api/job";
        private const string StatusRelativeUrl = "api/status";
        private const string LogRelativeUrl = "api/log";
        private const string VersionRelativeUrl = "api/version";
        public AgentWebClient(string address, string username, string password) : base(address)
        {
            // This follows the HTTP Basic scheme: the UTF-8 bytes of user:password are Base64
            // encoded. For example, username u and password p give dTpw. A null username or
            // password adds no text, so both null give Og==, the encoding of a lone colon.
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            Headers[HttpRequestHeader.Authorization] = $"Basic {credentials}";
            // ServicePointManager.SecurityProtocol is static, so building any client resets the
            // protocol choice for every web request in the process, not just for this instance.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            Timeout = 10000;
        }

        // Job stuff

        public Job CreatePackage(PackageCreateArgs packageCreateArgs)
        {
            try
            {
                Log.MethodParams(packageCreateArgs.Name);
                var job = Post<Job>(PackageRelativeUrl, packageCreateArgs);
                // If InputData arrived as a JsonElement, this converts it and walks any InnerJob
                // chain before the job is logged and returned.
                FinishDeserialization(job);
                Log.Debug($"   job : {job?.Id} {job?.JobStatus} {job?.Start}");
                return job;
            }
            catch (Exception exception)
            {
                // For example, a WebException with message X becomes an Exception reading
                // 'AgentWebClient' error, 'WebException' 'X', with the WebException as its
                // InnerException. Every method below repeats this wrapping.
                throw new Exception($"'{nameof(AgentWebClient)}' error, '{exception.GetType().Name}' '{exception.Message}'", exception);
            }
        }
        public void AddJob(Job job)
        {
            try
            {
                Log.MethodParams(job.Id);
                Post(JobRelativeUrl, job);
            }
            catch (Exception exception)
            {
                throw new Exception($"'{nameof(AgentWebClient)}' error, '{exception.GetType().Name}' '{exception.Message}'", exception);
            }
        }
        public void DeleteJob(string id)
        {
            try
            {
                Log.MethodParams(id);
                // The id is inserted into the path exactly as given, so id abc targets
                // api/job/abc.
                Delete($"{JobRelativeUrl}/{id}");
            }
            catch (Exception exception)
            {
                throw new Exception($"'{nameof(AgentWebClient)}' error, '{exception.GetType().Name}' '{exception.Message}'", exception);
            }
        }
        public void ClearJob()
        {
            try
            {
                Log.MethodParams();
                Delete($"{JobRelativeUrl}/clear");
            }
            catch (Exception exception)
            {
                throw new Exception($"'{nameof(AgentWebClient)}' error, '{exception.GetType().Name}' '{exception.Message}'", exception);
            }
        }
        public List<Job> ListJob()
        {
            try
            {
                Log.MethodParams();
                var result = Get<List<Job>>(JobRelativeUrl, true);
                Log.Debug($"   Result : {result?.Count}");
                if (result != null)
                {
                    foreach(var job in result)
                    {
                        FinishDeserialization(job);
                    }
                }
                // A null body yields an empty list instead of null, so callers can enumerate the
                // result without checking it.
                return result ?? new();
            }
            catch (Exception exception)
            {
                throw new Exception($"'{nameof(AgentWebClient)}' error, '{exception.GetType().Name}' '{exception.Message}'", exception);
            }
        }
        public Job? GetJob(string id)
        {
            try
            {
                Log.MethodParams(id);
                var result = Get<Job?>($"{JobRelativeUrl}/{id}", true);
                // FinishDeserialization returns at once on null, so a missing job passes through
                // to the caller as null.
                FinishDeserialization(result);
                Log.Debug($"   Result : {result?.Id}");
                return result;
            }
            catch (Exception exception)
            {
                throw new Exception($"'{nameof(AgentWebClient)}' error, '{exception.GetType().Name}' '{exception.Message}'", exception);
            }
        }
        /// <summary>
        /// Converts a job's InputData from a JsonElement to CreatePackageArgs, then repeats the
        /// step for InnerJob and stops at the first null. A job with one inner job therefore gets
        /// two conversion attempts. A failed conversion is logged as a warning and leaves that
        /// InputData as the JsonElement, and the walk still continues into InnerJob.
        /// </summary>
        private static void FinishDeserialization(Job? job)
        {
            if (job == null)
                return;
            if (job.InputData is JsonElement element)
            {
                try
                {
                    // For an object element, ToString returns the raw JSON text, which is then
                    // deserialized again with CreatePackageArgs as the target type.
                    job.InputData = JsonSerializerUtil.DeserializeString(element.ToString(), typeof(CreatePackageArgs));
                }
                catch (Exception exception)
                {
                    Log.Warn($"{nameof(AgentWebClient)}.{nameof(FinishDeserialization)} exception {exception.GetType().Name} {exception.Message}");
                }
            }
            FinishDeserialization(job.InnerJob);
        }

        // Status stuff
        public bool GetStatus()
        {
            try
            {
                Log.MethodParams();
                var result = Get(StatusRelativeUrl, true);
                // Boolean.Parse accepts True or False in any letter case with surrounding
                // whitespace. Any other body throws FormatException, which the catch below wraps
                // like every other failure.
                return Boolean.Parse(result);
            }
            catch (Exception exception)
            {
                throw new Exception($"'{nameof(AgentWebClient)}' error, '{exception.GetType().Name}' '{exception.Message}'", exception);
            }
        }
        public void SetStatus(bool busy)
        {
            try
            {
                Log.MethodParams(busy);
                Put(StatusRelativeUrl, busy);
            }
            catch (Exception exception)
            {
                throw new Exception($"'{nameof(AgentWebClient)}' error, '{exception.GetType().Name}' '{exception.Message}'", exception);
            }
        }

        // Log stuff
        public string? GetLog(string id)
        {
            try
            {
                Log.MethodParams(id);
                // Unlike the other GET calls here, this one passes false as the second argument
                // and reads the body as a nullable string.
                return Get<string?>($"{LogRelativeUrl}/{id}", false);
            }
            catch (Exception exception)
            {
                throw new Exception($"'{nameof(AgentWebClient)}' error, '{exception.GetType().Name}' '{exception.Message}'", exception);
            }
        }
        public string GetVersion()
        {
            try
            {
                Log.MethodParams();
                return Get(VersionRelativeUrl, true);
            }
            catch (Exception exception)
            {
                throw new Exception($"'{nameof(AgentWebClient)}' error, '{exception.GetType().Name}' '{exception.Message}'", exception);
            }
        }
    }
}
