/*
 * Exposes the agent REST operations as static calls that each take the agent address and
 * credentials explicitly. Every method logs its arguments with the password replaced by a fixed
 * mask. It then builds a fresh AgentWebClient for that one call and disposes it when the method
 * returns, so no connection or state is kept between calls. All methods except CreatePackage
 * reject a null or empty address before connecting. Failures surface as the exceptions
 * AgentWebClient or Validate throw.
 */
#nullable enable

using agent_client.Internal;
using lw.log;
using lw.system.job_management;
using lw.system.validation;
using fpa_model;
using lw.arg_parser;
using System;
using System.Collections.Generic;

namespace agent_client
{
    // this begins a public facing wrapper around agent web client methods
    public static class AgentClient
    {
        /// <summary>
        /// Passed to Log.MethodParams in the password's place by every method here, so the real
        /// password never reaches that log call.
        /// </summary>
        private const string MaskedPassword = "****";

        // job stuff

        public static Job CreatePackage(PackageCreateArgs packageCreateArgs, string address, string username, string password)
        {
            Log.MethodParams(packageCreateArgs, address, username, MaskedPassword);
            // The using declaration disposes the client at the end of this method, after the
            // returned job has been read.
            using var webClient = new AgentWebClient(address, username, password);
            return webClient.CreatePackage(packageCreateArgs);
        }
        public static void AddJob(Guid id, DateTime? start, DateTime? end, JobStatus status, string? message, string address, string username, string password)
        {
            Log.MethodParams(id, start, end, status, message, address, username, MaskedPassword);
            Validate.IsNotNullOrEmpty(address, nameof(address));
            using var webClient = new AgentWebClient(address, username, password);
            // Only these five fields are filled in; every other Job member keeps whatever the Job
            // constructor gives it when the job is posted.
            var job = new Job { Id = id, Start = start, End = end, JobStatus = status, Message = message };
            webClient.AddJob(job);
        }
        public static void DeleteJob(string id, string address, string username, string password)
        {
            Log.MethodParams(id, address, username, MaskedPassword);
            // DeleteJob is the only method here that also rejects an empty id, because the id
            // becomes part of the request path.
            Validate.IsNotNullOrEmpty(id, nameof(id));
            Validate.IsNotNullOrEmpty(address, nameof(address));
            using var webClient = new AgentWebClient(address, username, password);
            webClient.DeleteJob(id);
        }
        public static void ClearJob(string address, string username, string password)
        {
            Log.MethodParams(address, username, MaskedPassword);
            Validate.IsNotNullOrEmpty(address, nameof(address));
            using var webClient = new AgentWebClient(address, username, password);
            webClient.ClearJob();
        }
        public static List<Job> ListJob(string address, string username, string password)
        {
            Log.MethodParams(address, username, MaskedPassword);
            Validate.IsNotNullOrEmpty(address, nameof(address));
            using var webClient = new AgentWebClient(address, username, password);
            return webClient.ListJob();
        }
        public static Job? GetJob(string id, string address, string username, string password)
        {
            Log.MethodParams(id, address, username, MaskedPassword);
            Validate.IsNotNullOrEmpty(address, nameof(address));
            using var webClient = new AgentWebClient(address, username, password);
            // The result may be null; Program.GetJob treats null as failure and exits with -1.
            return webClient.GetJob(id);
        }


        // status stuff

        public static bool GetStatus(string address, string username, string password)
        {
            Log.MethodParams(address, username, MaskedPassword);
            Validate.IsNotNullOrEmpty(address, nameof(address));
            using var webClient = new AgentWebClient(address, username, password);
            // True means the agent reports itself busy, which Program.GetStatus prints as Working
            // and turns into exit code 1.
            return webClient.GetStatus();
        }
        public static void SetStatus(bool busy, string address, string username, string password)
        {
            Log.MethodParams(busy, address, username, MaskedPassword);
            Validate.IsNotNullOrEmpty(address, nameof(address));
            using var webClient = new AgentWebClient(address, username, password);
            webClient.SetStatus(busy);
        }



        // log stuff

        public static string GetLog(string id, string address, string username, string password)
        {
            Log.MethodParams(id, address, username, MaskedPassword);
            Validate.IsNotNullOrEmpty(address, nameof(address));
            using var webClient = new AgentWebClient(address, username, password);
            return webClient.GetLog(id);
        }
        // server version
        public static string GetVersion(string address, string username, string password)
        {
            Log.MethodParams(address, username, MaskedPassword);
            Validate.IsNotNullOrEmpty(address, nameof(address));
            using var webClient = new AgentWebClient(address, username, password);
            return webClient.GetVersion();
        }
    }
}
