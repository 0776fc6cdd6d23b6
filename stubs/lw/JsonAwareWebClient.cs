// Replacement of the maker's lw.system.net: JSON over HTTP(S) relative to one address.
#nullable enable

using lw.system.text.json;
using System;
using System.Net;
using System.Text;

namespace lw.system.net
{
    /// <summary>
    /// Accepts the services' self-signed certificates. Headers set by a derived class, such as
    /// the basic authentication header, go with every request.
    /// </summary>
    public class JsonAwareWebClient : WebClient
    {
        public JsonAwareWebClient(string address)
        {
            BaseAddress = address;
            Encoding = Encoding.UTF8;
            Timeout = 100000;
        }

        /// <summary>
        /// With HTTP basic authentication on every request.
        /// </summary>
        public JsonAwareWebClient(string address, string? username, string? password) : this(address)
        {
            Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
        }

        /// <summary>
        /// Milliseconds a request may take.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// With json the body is deserialized into T, an empty body giving the default; else it is
        /// returned as text.
        /// </summary>
        public T? Get<T>(string relativeUrl, bool json)
        {
            var body = DownloadString(relativeUrl);
            return json ? FromJson<T>(body) : (T)(object)body;
        }

        /// <summary>
        /// The body as text; with json a JSON string body is unquoted.
        /// </summary>
        public string Get(string relativeUrl, bool json)
        {
            var body = DownloadString(relativeUrl);
            return json && body.StartsWith("\"") ? JsonSerializerUtil.DeserializeString<string>(body)! : body;
        }

        public T? Post<T>(string relativeUrl, object? body)
        {
            return FromJson<T>(Send(relativeUrl, "POST", body));
        }

        public void Post(string relativeUrl, object? body) => Send(relativeUrl, "POST", body);

        public void Put(string relativeUrl, object? body) => Send(relativeUrl, "PUT", body);

        public void Delete(string relativeUrl) => Send(relativeUrl, "DELETE", null);

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            request.Timeout = Timeout;
            if (request is HttpWebRequest httpRequest)
                httpRequest.ServerCertificateValidationCallback = (_, _, _, _) => true;
            return request;
        }

        private static T? FromJson<T>(string body) => string.IsNullOrEmpty(body) ? default : JsonSerializerUtil.DeserializeString<T>(body);

        private string Send(string relativeUrl, string method, object? body)
        {
            Headers[HttpRequestHeader.ContentType] = "application/json";
            return UploadString(relativeUrl, method, body == null ? "" : JsonSerializerUtil.SerializeToString(body));
        }
    }
}
