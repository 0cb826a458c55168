using System.Text.Json;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Identifies a resource link exposed by a tool result.
/// </summary>
public sealed record ToolResourceReference(string Uri, string? Name = null, string? Title = null, string? Description = null, string? MediaType = null, long? Size = null);

/// <summary>
/// Represents a materialized resource link in a tool result.
/// </summary>
public sealed record ToolResourceContent(ToolResourceReference Resource, ToolResourceBody? Body = null) : ToolContent;

/// <summary>
/// Represents a resource link body content block.
/// </summary>
[System.Text.Json.Serialization.JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(ToolResourceText), "text")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(ToolResourceBytes), "data")]
public abstract record ToolResourceBody;

/// <summary>
/// Represents textual resource-link body content.
/// </summary>
public sealed record ToolResourceText(string Text) : ToolResourceBody;

/// <summary>
/// Represents binary resource-link body content.
/// </summary>
public sealed record ToolResourceBytes(System.ReadOnlyMemory<byte> Data) : ToolResourceBody;

/// <summary>
/// Describes a content degradation made when projecting a rich tool result.
/// </summary>
public sealed record ToolContentIssue(string Location, Taldenix.Agent.Sdk.ToolContentLimitation Reason, string Message);

/// <summary>
/// Carries rich tool-result projections without making rich content the persistence source of truth.
/// </summary>
public sealed record ToolResultProjection(IReadOnlyList<Taldenix.Agent.Sdk.ToolContent>? Content, JsonElement? StructuredContent, IReadOnlyList<Taldenix.Agent.Sdk.ToolContentIssue>? Issues);

/// <summary>
/// Represents an exception thrown while executing an agent tool.
/// </summary>
public sealed class AgentToolExecutionException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AgentToolExecutionException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    /// <param name="disposition">The execution disposition associated with the exception.</param>
    public AgentToolExecutionException(string message, Taldenix.Agent.Sdk.ToolExecutionDisposition disposition) : base(message)
    {
        // The message is checked after base(message) has already run, but a null, empty or
        // whitespace message still throws before the instance can be used.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // Enum.IsDefined rejects integer values cast to ToolExecutionDisposition that name no
        // member, so Disposition always holds a declared value.
        if (!Enum.IsDefined(disposition))
        {
            throw new ArgumentOutOfRangeException(nameof(disposition));
        }

        // Disposition is set only after both checks pass, so a constructed exception never carries
        // an unvalidated disposition.
        Disposition = disposition;
    }

    /// <summary>
    /// Gets the execution disposition associated with the exception.
    /// </summary>
    public Taldenix.Agent.Sdk.ToolExecutionDisposition Disposition { get; }
}
