// The host's part: starts the plug-in with an agent, runs a round for each telemetry file in order, and prints what it reports.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;

var plugin = new StorageAlerter(new Agent());
Console.WriteLine(typeof(StorageAlerter).GetCustomAttribute<DtpPluginAttribute>()?.Name);
foreach (var file in args)
{
    foreach (var report in Host.Round(plugin, File.ReadAllText(file)))
    {
        var what = report.Error != null ? "error: " + report.Error
            : report.Payload == null ? "cleared"
            : $"{report.Payload.GetType().Name} {JsonSerializer.Serialize(report.Payload, report.Payload.GetType())}";
        Console.WriteLine($"{report.ItemId.Id} {report.AlertId} {what}");
    }
}

/// <summary>The host's agent</summary>
public class Agent : IAgent
{
}

/// <summary>The host's round over one telemetry file</summary>
public static class Host
{
    /// <summary>
    /// Runs a round of the plug-in over a file's samples and parameters
    /// </summary>
    /// <param name="plugin">The plug-in, kept from round to round</param>
    /// <param name="json">"Parameters" keyed by the parameters type's name, "Samples" by the datatype's name</param>
    /// <returns>What the plug-in reports</returns>
    public static List<AlertReport> Round(BaseAlerterPlugin plugin, string json)
    {
        var round = JsonNode.Parse(json)!;
        var samples = round["Samples"]!.AsObject().SelectMany(datatype =>
        {
            var type = typeof(SmartDynamicInfo).Assembly.GetType(typeof(SmartDynamicInfo).Namespace + "." + datatype.Key)!;
            return (IEnumerable<object>)datatype.Value.Deserialize(typeof(List<>).MakeGenericType(typeof(CollectionSample<>).MakeGenericType(type)))!;
        });
        return plugin.Evaluate(samples, type => (round["Parameters"]?[type.Name] ?? new JsonObject()).Deserialize(type)!);
    }
}
