// Replacement of the maker's client of the PU (package updater) server, and of its model.
using System;
using System.Collections.Generic;
using System.Net;
using fpa_model;
using lw.log;
using lw.system.net;
using pu_model;

namespace pu_client
{
    public static class PuClient
    {
        /// <summary>
        /// Nothing to check without an address; refused credentials or an unreachable server throw.
        /// </summary>
        public static void ValidateAccess(string name, string address, string username, string password)
        {
            Log.MethodParams(name, address, username);
            if (string.IsNullOrEmpty(address))
            {
                return;
            }
            Call(address, username, password, client => client.Get("api/ping", false));
        }

        /// <summary>
        /// Adds the package to the server's database and returns the server's copy, with the id the
        /// server gave it.
        /// </summary>
        public static PackageXml Add(PackageXml packageXml, string address, string username, string password)
        {
            Log.MethodParams(packageXml.Id, address, username);
            var added = Call(address, username, password, client => client.Post<FlexAppPackage>("api/packages", PackageConverter.Convert(packageXml)));
            Log.Debug($"   added as : {added?.Id}");
            return PackageConverter.Convert(added);
        }

        /// <summary>
        /// Puts the package into the configuration's FlexApp rules under the filter and description.
        /// </summary>
        public static void UpdateConfigWithFlexApp(string configuration, string filter, string description, string displayName, string packageId,
            string address, string username, string password)
        {
            Log.MethodParams(configuration, filter, description, displayName, packageId, address, username);
            var rule = new FlexAppRule { PackageId = packageId, DisplayName = displayName, Filter = filter, Description = description };
            Call(address, username, password, client =>
            {
                client.Put($"api/configurations/{Uri.EscapeDataString(configuration)}/flexapp", rule);
                return rule;
            });
        }

        /// <summary>
        /// A client of the server with basic authentication; a refused login or an unreachable
        /// server becomes a clear error.
        /// </summary>
        private static T Call<T>(string address, string username, string password, Func<JsonAwareWebClient, T> call)
        {
            using var client = new JsonAwareWebClient(address, username, password);
            try
            {
                return call(client);
            }
            catch (WebException exception) when ((exception.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException($"access to the PU server '{address}' was refused for '{username}'", exception);
            }
            catch (WebException exception) when (exception.Response == null)
            {
                throw new Exception($"the PU server '{address}' cannot be reached, {exception.Message}", exception);
            }
        }
    }
}

namespace pu_model
{
    /// <summary>
    /// What a call to home tells the server of an installer.
    /// </summary>
    public class InstallerInfo
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public long Size { get; set; }
        public string Sha1 { get; set; }
    }

    /// <summary>
    /// A package in a configuration, applied to the users the filter selects.
    /// </summary>
    public class FlexAppRule
    {
        public string PackageId { get; set; }
        public string DisplayName { get; set; }
        public string Filter { get; set; }
        public string Description { get; set; }
    }

    public class Configuration
    {
        public string Name { get; set; }
        public List<FlexAppRule> FlexAppRules { get; set; } = new List<FlexAppRule>();
    }
}
