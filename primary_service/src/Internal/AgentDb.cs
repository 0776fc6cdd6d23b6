using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lw.log;
using lw.system.reflection;
using lw.system.text.json;

namespace primary_service.Internal;

/// <summary>
/// An agent-service this primary knows, with the credentials to call it.
/// </summary>
public class Agent
{
    public string? Url { get; set; }
    public string? Username { get; set; }
    [PrintMask] public string? Password { get; set; }
}

/// <summary>
/// The known agents, as a JSON file in the product's data folder.
/// </summary>
internal static class AgentDb
{
    private static readonly object Sync = new();

    public static string DbFile => Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? AppContext.BaseDirectory,
        "Renvetor Labs", "FlexApp Packaging Automation", "primary-service", "agents.json");

    public static List<Agent> List()
    {
        Log.MethodParams();
        lock (Sync)
        {
            return File.Exists(DbFile) ? JsonSerializerUtil.DeserializeString<List<Agent>>(File.ReadAllText(DbFile)) ?? new() : new();
        }
    }

    /// <summary>
    /// Adds the agent, replacing one with the same URL.
    /// </summary>
    public static void Add(Agent agent)
    {
        Log.MethodParams(agent.Url, agent.Username);
        lock (Sync)
        {
            var agents = List().Where(a => !string.Equals(a.Url, agent.Url, StringComparison.OrdinalIgnoreCase)).Append(agent).ToList();
            Save(agents);
        }
    }

    /// <summary>
    /// False when no agent has the URL.
    /// </summary>
    public static bool Delete(string url)
    {
        Log.MethodParams(url);
        lock (Sync)
        {
            var agents = List();
            var removed = agents.RemoveAll(a => string.Equals(a.Url, url, StringComparison.OrdinalIgnoreCase)) > 0;
            Save(agents);
            return removed;
        }
    }

    private static void Save(List<Agent> agents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DbFile)!);
        File.WriteAllText(DbFile, JsonSerializerUtil.SerializeToString(agents));
    }
}
