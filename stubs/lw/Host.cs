// Replacement of the maker's Windows-facing lw helpers (firewall, local users, access control), acting on
// records under HOST_STANDIN: firewall.json, users.json and acl.json.
#nullable enable

using lw.log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace lw.log
{
    /// <summary>
    /// A list of records kept as one JSON file under HOST_STANDIN.
    /// </summary>
    internal static class HostRecords
    {
        public static List<T> Load<T>(string name)
        {
            var file = Path.Combine(HostStandIn.Folder(""), name);
            return File.Exists(file) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(file))! : new List<T>();
        }

        public static void Save<T>(string name, List<T> records)
        {
            File.WriteAllText(Path.Combine(HostStandIn.Folder(""), name), JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

namespace lw.system.directory_services
{
    public sealed class FirewallRule
    {
        public string Name { get; set; } = "";
        public int Port { get; set; }
    }

    public sealed class LocalUser
    {
        public string Name { get; set; } = "";
        public string Sid { get; set; } = "";
        public string? Description { get; set; }
        public bool LogonAsService { get; set; }
        public bool HasProfile { get; set; }
    }

    /// <summary>
    /// Inbound TCP rules, as firewall.json under HOST_STANDIN.
    /// </summary>
    public static class Firewall
    {
        private const string File = "firewall.json";

        /// <summary>
        /// Opens the port under the rule name; with replaceExisting, the rule's other ports are closed first.
        /// </summary>
        public static void OpenPort(string ruleName, int port, bool replaceExisting = false)
        {
            Log.MethodParams(ruleName, port, replaceExisting);
            var rules = HostRecords.Load<FirewallRule>(File);
            rules.RemoveAll(r => r.Name == ruleName && (replaceExisting || r.Port == port));
            rules.Add(new FirewallRule { Name = ruleName, Port = port });
            HostRecords.Save(File, rules);
        }

        /// <summary>
        /// Deletes the rule, whichever ports it has.
        /// </summary>
        public static void ClosePort(string ruleName, int port)
        {
            Log.MethodParams(ruleName, port);
            var rules = HostRecords.Load<FirewallRule>(File);
            rules.RemoveAll(r => r.Name == ruleName);
            HostRecords.Save(File, rules);
        }
    }

    /// <summary>
    /// Local user accounts, as users.json under HOST_STANDIN.
    /// </summary>
    public static class DirectoryServices
    {
        internal const string File = "users.json";

        /// <summary>
        /// Creates the local user if missing, sets its description and lets it log on as a service.
        /// </summary>
        public static void ConfigureServiceUser(string username, string? password, string description)
        {
            Log.MethodParams(username, description);
            var users = HostRecords.Load<LocalUser>(File);
            var user = users.FirstOrDefault(u => u.Name.Equals(username, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                // One past the highest SID in use, so that no removed user's SID comes back while another holds it.
                var rid = users.Select(u => int.Parse(u.Sid.Split('-').Last())).DefaultIfEmpty(1000).Max() + 1;
                user = new LocalUser { Name = username, Sid = $"S-1-5-21-1000-1000-1000-{rid}", HasProfile = true };
                users.Add(user);
            }
            user.Description = description;
            user.LogonAsService = true;
            HostRecords.Save(File, users);
        }

        public static bool UserExists(string username)
        {
            Log.MethodParams(username);
            return HostRecords.Load<LocalUser>(File).Any(u => u.Name.Equals(username, StringComparison.OrdinalIgnoreCase));
        }

        public static string GetSid(string username) => lw.system.security.principal.Identity.GetSid(username);

        public static void DeleteUser(string username)
        {
            Log.MethodParams(username);
            var users = HostRecords.Load<LocalUser>(File);
            if (users.RemoveAll(u => u.Name.Equals(username, StringComparison.OrdinalIgnoreCase)) == 0)
                throw new InvalidOperationException($"user '{username}' was not found");
            HostRecords.Save(File, users);
        }

        public static void DeleteUserProfile(string username, string sid)
        {
            Log.MethodParams(username, sid);
            var users = HostRecords.Load<LocalUser>(File);
            foreach (var user in users.Where(u => u.Sid == sid))
                user.HasProfile = false;
            HostRecords.Save(File, users);
        }
    }
}

namespace lw.system.security.principal
{
    using lw.system.directory_services;

    public static partial class Identity
    {
        /// <summary>
        /// The SID of a local user.
        /// </summary>
        public static string GetSid(string username)
        {
            return HostRecords.Load<LocalUser>(DirectoryServices.File).FirstOrDefault(u => u.Name.Equals(username, StringComparison.OrdinalIgnoreCase))?.Sid
                   ?? throw new InvalidOperationException($"user '{username}' was not found");
        }
    }
}

namespace lw.system.io
{
    public sealed class AccessRule
    {
        public string Path { get; set; } = "";
        public string Sid { get; set; } = "";
        public string Rights { get; set; } = "";
    }

    public static class DirectoryUtil
    {
        /// <summary>
        /// Grants the user full control of the directory, as acl.json under HOST_STANDIN.
        /// </summary>
        public static void GiveUserFullControl(string directory, string sid)
        {
            Log.MethodParams(directory, sid);
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException($"directory '{directory}' does not exist");
            var rules = HostRecords.Load<AccessRule>("acl.json");
            var path = System.IO.Path.GetFullPath(directory);
            rules.RemoveAll(r => r.Path == path && r.Sid == sid);
            rules.Add(new AccessRule { Path = path, Sid = sid, Rights = "FullControl" });
            HostRecords.Save("acl.json", rules);
        }
    }
}
