using System.Collections.Generic;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Common.Realtime;

/// <summary>
/// Immutable options used when the client asks a realtime provider to start
/// a response for the active conversation.
/// </summary>
public sealed record RealtimeResponseOptions
{

    /// <summary>
    ///     Initializes a new instance of the <see cref="RealtimeResponseOptions" /> type.
    /// </summary>
    /// <param name="Instructions">Optional instruction text used for this response.</param>
    /// <param name="Modalities">Optional response modalities requested by the client.</param>
    /// <param name="Metadata">Optional caller metadata copied into the response request.</param>
    public RealtimeResponseOptions(
        string? Instructions = null,
        IReadOnlyList<RealtimeModality>? Modalities = null,
        IReadOnlyDictionary<string, string>? Metadata = null
    ) {
        // Instructions are stored as given; null means this response carries no instruction text
        // of its own.
        this.Instructions = Instructions;
        // Null modalities stay null rather than becoming an empty list, so "not specified" stays
        // distinct from an empty selection; a non-null list is copied so later caller edits do not
        // leak in.
        this.Modalities = Modalities is null ? null : RealtimeData.Copy(Modalities);
        // Metadata is passed to RealtimeData.Map even when null, and the property is declared
        // non-nullable, so readers handle only what Map returns instead of a null dictionary.
        this.Metadata = RealtimeData.Map(Metadata);
    }

    /// <summary>
    ///     Gets optional instruction text used for this response.
    /// </summary>
    public string? Instructions { get; init; }
    /// <summary>
    ///     Gets optional response modalities requested by the client.
    /// </summary>
    public IReadOnlyList<RealtimeModality>? Modalities {
        // The getter returns the stored copy, which never aliases the list the caller supplied.
        get;
        // This matches the constructor's rule, so a with-expression keeps null apart from an empty
        // list in the same way.
        init => field = value is null ? null : RealtimeData.Copy(value);
    }
    /// <summary>
    ///     Gets caller metadata copied into the response request.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init => field = RealtimeData.Map(value); }

    /// <inheritdoc />
    public override string ToString() => "RealtimeResponseOptions { <options> }";

    /// <summary>
    ///     Deconstructs these options into instructions, modalities and metadata.
    /// </summary>
    /// <param name="Instructions">Optional instruction text used for this response.</param>
    /// <param name="Modalities">Optional response modalities requested by the client.</param>
    /// <param name="Metadata">Caller metadata copied into the response request.</param>
    public void Deconstruct(
        out string? Instructions,
        out IReadOnlyList<RealtimeModality>? Modalities,
        out IReadOnlyDictionary<string, string> Metadata
    ) {
        // The values handed out are the stored copies, so deconstruction does not expose the
        // caller's original collections.
        Instructions = this.Instructions;
        Modalities = this.Modalities;
        Metadata = this.Metadata;
    }
}

/// <summary>
/// Client result for a model-requested tool call in a realtime conversation.
/// </summary>
public sealed record RealtimeToolResult
{

    /// <summary>
    ///     Initializes a new instance of the <see cref="RealtimeToolResult" /> type.
    /// </summary>
    /// <param name="CallId">Identifier of the function call being answered.</param>
    /// <param name="Output">Output payload to return to the realtime provider.</param>
    public RealtimeToolResult(string CallId, LlmToolOutput Output) {
        // These are the same RealtimeData.Identity and Required calls the function output item
        // uses, so a tool result and the item built from it accept the same inputs.
        this.CallId = RealtimeData.Identity(CallId);
        this.Output = RealtimeData.Required(Output);
    }

    /// <summary>
    ///     Gets identifier of the function call being answered.
    /// </summary>
    [JsonRequired]
    public string CallId { get; init => field = RealtimeData.Identity(value); }
    /// <summary>
    ///     Gets output payload to return to the realtime provider.
    /// </summary>
    [JsonRequired]
    public LlmToolOutput Output { get; init => field = RealtimeData.Required(value); }

    /// <inheritdoc />
    public override string ToString() => "RealtimeToolResult { <result> }";

    /// <summary>
    ///     Deconstructs this result into its call identifier and output.
    /// </summary>
    /// <param name="CallId">Identifier of the function call being answered.</param>
    /// <param name="Output">Output payload to return to the realtime provider.</param>
    public void Deconstruct(out string CallId, out LlmToolOutput Output) {
        // The order is CallId then Output, matching the constructor parameters.
        CallId = this.CallId;
        Output = this.Output;
    }
}
