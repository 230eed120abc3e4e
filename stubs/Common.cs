// Stand-in for the TechHub SDK: identifiers, samples, attributes and exceptions that the plug-in uses.
namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The host's agent, handed to the plug-in when it starts.</summary>
    public interface IAgent
    {
    }
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    /// <summary>Identifies a collected item, such as a disk.</summary>
    public record ItemId(string Id)
    {
        /// <summary>Every item: what a master collection is evaluated for.</summary>
        public static ItemId All { get; } = new("All");

        /// <summary>True for one item, false for <see cref="All"/>.</summary>
        public bool IsSpecific => this != All;
    }
}

namespace Torritix.TechHub.Metadata
{
    using Torritix.TechHub.Sdk.Common.Identifiers;

    /// <summary>One sample of a datatype, collected for an item at a time.</summary>
    public record CollectionSample<T>(ItemId ItemId, DateTimeOffset Timestamp, T Data);
}

namespace Torritix.TechHub.Common
{
    using Torritix.TechHub.Sdk.Common.Identifiers;

    /// <summary>An alert payload for an item.</summary>
    public record AlertDatatypeItem<T>(T Data, ItemId ItemId, DateTimeOffset Timestamp);

    /// <summary>Marks a method that the host runs once a round for all items.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AlertMethodAttribute : Attribute
    {
    }
}

namespace Torritix.TechHub.Common.Attributes
{
    /// <summary>Names a plug-in to the host.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DtpPluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;

        public string Name { get; } = name;

        public string? Description { get; set; }
    }
}

namespace Torritix.TechHub.Exceptions
{
    /// <summary>An error that the host reports as the alert's output.</summary>
    public class DtpExceptionOutputException(string message) : Exception(message);

    /// <summary>An alert lacks the data it depends on.</summary>
    public class InsufficientAnalyticsDependenciesException(string dependencyName)
        : DtpExceptionOutputException($"Insufficient analytics dependencies: {dependencyName}");
}
