namespace Taldenix.Inference.Common.Realtime;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Media;
using Taldenix.Inference.Common.Resources;

/// <summary>
/// Copies provider-neutral hosted-tool observation authored by one realtime
/// provider blocking the pending turn while driver-hosted effects complete.
/// Arguments are stream evidence only and are not authority to execute a tool.
/// </summary>
public sealed record RealtimeHostedObservationEvent : RealtimeEvent
{
    private readonly string? callId;

    private readonly string? name;

    private readonly string? arguments;

    private readonly bool? isArgumentsFinal;

    private readonly InferenceResourceFailure? error;

    private readonly string stage;

    private readonly LlmHostedToolKind kind;

    public RealtimeHostedObservationEvent(
        RealtimeEventIdentity Identity,
        string Stage,
        LlmHostedToolKind Kind,
        string? CallId = null,
        string? Name = null,
        string? Arguments = null,
        bool? IsArgumentsFinal = default,
        InferenceResourceFailure? Error = null)
        : base(Identity)
    {
        this.callId = CallId;
        this.name = Name;
        this.arguments = Arguments;
        this.isArgumentsFinal = IsArgumentsFinal;
        this.error = Error;
        // Stage goes through RealtimeData.Identity here and in the init accessor, so construction
        // and object-initializer paths apply the same rule to it.
        this.stage = RealtimeData.Identity(Stage);
        // Kind is passed through RealtimeData.Defined in both paths, so a value cast from an
        // arbitrary number meets the same check as one set by name.
        this.kind = RealtimeData.Defined(
            Kind);
    }

    /// <summary>
    /// Returning the exact type keeps instances of this record unequal to any other RealtimeEvent
    /// record, even when every shared member matches.
    /// </summary>
    protected override System.Type EqualityContract
    {
        get
        {
            return typeof(RealtimeHostedObservationEvent);
        }
    }

    /// <summary>
    /// The optional provider-owned call identifier or null when omitted.
    /// </summary>
    public string? CallId
    {
        get
        {
            return this.callId;
        }

        init
        {
            this.callId = value;
        }
    }

    /// <summary>
    /// The optional provider-declared host-tool name or null when omitted.
    /// </summary>
    public string? Name
    {
        get
        {
            return this.name;
        }

        init
        {
            this.name = value;
        }
    }

    /// <summary>
    /// The optional observed argument bytes or null when omitted.
    /// </summary>
    public string? Arguments
    {
        get
        {
            return this.arguments;
        }

        init
        {
            this.arguments = value;
        }
    }

    /// <summary>
    /// Whether the observed argument bytes are final; it is omitted when absent.
    /// </summary>
    public bool? IsArgumentsFinal
    {
        get
        {
            return this.isArgumentsFinal;
        }

        init
        {
            this.isArgumentsFinal = value;
        }
    }

    /// <summary>
    /// The optional provider-neutral failure or null when omitted.
    /// </summary>
    public InferenceResourceFailure? Error
    {
        get
        {
            return this.error;
        }

        init
        {
            this.error = value;
        }
    }

    /// <summary>
    /// The nonblank provider-owned hosted-tool stage.
    /// </summary>
    [JsonRequired]
    public string Stage
    {
        get
        {
            return this.stage;
        }

        init
        {
            this.stage = RealtimeData.Identity(
                value);
        }
    }

    /// <summary>
    /// The closed provider-neutral hosted-tool category.
    /// </summary>
    [JsonRequired]
    public LlmHostedToolKind Kind
    {
        get
        {
            return this.kind;
        }

        init
        {
            this.kind = RealtimeData.Defined(
                value);
        }
    }

    /// <summary>
    /// The text is fixed and prints no member values, so arguments, names and errors never reach
    /// logs through ToString.
    /// </summary>
    public override string ToString()
    {
        return "RealtimeHostedObservationEvent { <event> }";
    }

    /// <summary>
    /// Deconstruct follows the constructor's parameter order, not the order in which the properties
    /// are declared.
    /// </summary>
    public void Deconstruct(
        out RealtimeEventIdentity Identity,
        out string Stage,
        out LlmHostedToolKind Kind,
        out string? CallId,
        out string? Name,
        out string? Arguments,
        out bool? IsArgumentsFinal,
        out InferenceResourceFailure? Error)
    {
        Identity = this.Identity;
        Stage = this.Stage;
        Kind = this.Kind;
        CallId = this.CallId;
        Name = this.Name;
        Arguments = this.Arguments;
        IsArgumentsFinal = this.IsArgumentsFinal;
        Error = this.Error;
    }
}

/// <summary>
/// Restates compatible conversation inference status and usage.
/// </summary>
public sealed record RealtimeResponseEvent : RealtimeEvent
{
    private readonly LlmCompletionStatus? status;

    private readonly LlmUsage? usage;

    private readonly string stage;

    private readonly IReadOnlyDictionary<string, string> metadata;

    private readonly IReadOnlyList<RealtimeAudioArtifact>? audioArtifacts;

    private readonly string? providerStatus;

    public RealtimeResponseEvent(
        RealtimeEventIdentity Identity,
        string Stage,
        LlmCompletionStatus? Status,
        LlmUsage? Usage,
        IReadOnlyDictionary<string, string>? Metadata)
        : base(Identity)
    {
        this.status = Status;
        this.usage = Usage;
        // Stage here uses RealtimeData.Required, not the Identity rule applied to the stage of a
        // hosted observation.
        this.stage = RealtimeData.Required(
            Stage);
        // Metadata is passed to RealtimeData.Map even when it is null, so the property's type
        // never allows null.
        this.metadata = RealtimeData.Map(
            Metadata);
    }

    protected override System.Type EqualityContract
    {
        get
        {
            return typeof(RealtimeResponseEvent);
        }
    }

    /// <summary>
    /// The optional provider-neutral completion status or null when omitted.
    /// </summary>
    public LlmCompletionStatus? Status
    {
        get
        {
            return this.status;
        }

        init
        {
            this.status = value;
        }
    }

    /// <summary>
    /// The optional provider-neutral token usage observation or null when omitted.
    /// </summary>
    public LlmUsage? Usage
    {
        get
        {
            return this.usage;
        }

        init
        {
            this.usage = value;
        }
    }

    /// <summary>
    /// The required provider-owned realtime lifecycle stage.
    /// </summary>
    [JsonRequired]
    public string Stage
    {
        get
        {
            return this.stage;
        }

        init
        {
            this.stage = RealtimeData.Required(
                value);
        }
    }

    /// <summary>
    /// The canonical copied string metadata.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata
    {
        get
        {
            return this.metadata;
        }

        init
        {
            this.metadata = RealtimeData.Map(
                value);
        }
    }

    /// <summary>
    /// The optional copied terminal audio announcements or null when omitted.
    /// Empty marker byte lengths need not match available copies.
    /// </summary>
    public IReadOnlyList<RealtimeAudioArtifact>? AudioArtifacts
    {
        get
        {
            return this.audioArtifacts;
        }

        init
        {
            // A null list stays null, which keeps "omitted" apart from an empty list; any other
            // list goes through RealtimeData.Copy.
            this.audioArtifacts = value is null
                ? null
                : RealtimeData.Copy(
                    value);
        }
    }

    /// <summary>
    /// The optional provider lifecycle status or null when omitted.
    /// </summary>
    public string? ProviderStatus
    {
        get
        {
            return this.providerStatus;
        }

        init
        {
            this.providerStatus = value;
        }
    }

    public override string ToString()
    {
        return "RealtimeResponseEvent { <event> }";
    }

    /// <summary>
    /// AudioArtifacts and ProviderStatus are left out, so positional patterns cannot reach them; it
    /// mirrors the constructor parameters only.
    /// </summary>
    public void Deconstruct(
        out RealtimeEventIdentity Identity,
        out string Stage,
        out LlmCompletionStatus? Status,
        out LlmUsage? Usage,
        out IReadOnlyDictionary<string, string> Metadata)
    {
        Identity = this.Identity;
        Stage = this.Stage;
        Status = this.Status;
        Usage = this.Usage;
        Metadata = this.Metadata;
    }
}

/// <summary>
/// Restates a compatible conversation error with an optional provider parameter.
/// </summary>
public sealed record RealtimeErrorEvent : RealtimeEvent
{
    private readonly string? parameter;

    private readonly string? relatedClientEventId;

    private readonly InferenceResourceFailure error;

    private readonly IReadOnlyList<RealtimeAudioArtifact>? audioArtifacts;

    private readonly string? providerStatus;

    public RealtimeErrorEvent(
        RealtimeEventIdentity Identity,
        InferenceResourceFailure Error,
        string? Parameter = null,
        string? RelatedClientEventId = null)
        : base(Identity)
    {
        this.parameter = Parameter;
        this.relatedClientEventId = RelatedClientEventId;
        // Error is the one required member; the constructor and the init accessor both send it
        // through RealtimeData.Required.
        this.error = RealtimeData.Required(
            Error);
    }

    protected override System.Type EqualityContract
    {
        get
        {
            return typeof(RealtimeErrorEvent);
        }
    }

    /// <summary>
    /// The optional provider request parameter or null when omitted.
    /// </summary>
    public string? Parameter
    {
        get
        {
            return this.parameter;
        }

        init
        {
            this.parameter = value;
        }
    }

    /// <summary>
    /// The optional correlated client event identifier or null.
    /// </summary>
    public string? RelatedClientEventId
    {
        get
        {
            return this.relatedClientEventId;
        }

        init
        {
            this.relatedClientEventId = value;
        }
    }

    /// <summary>
    /// The required compatible error copy.
    /// </summary>
    [JsonRequired]
    public InferenceResourceFailure Error
    {
        get
        {
            return this.error;
        }

        init
        {
            this.error = RealtimeData.Required(
                value);
        }
    }

    /// <summary>
    /// The optional copied partial terminal audio announcements or null.
    /// Empty marker byte lengths need not match available copies.
    /// </summary>
    public IReadOnlyList<RealtimeAudioArtifact>? AudioArtifacts
    {
        get
        {
            return this.audioArtifacts;
        }

        init
        {
            this.audioArtifacts = value is null
                ? null
                : RealtimeData.Copy(
                    value);
        }
    }

    /// <summary>
    /// The optional provider lifecycle status or null when omitted.
    /// </summary>
    public string? ProviderStatus
    {
        get
        {
            return this.providerStatus;
        }

        init
        {
            this.providerStatus = value;
        }
    }

    public override string ToString()
    {
        return "RealtimeErrorEvent { <event> }";
    }

    /// <summary>
    /// AudioArtifacts and ProviderStatus are not produced here, only the constructor's four
    /// parameters.
    /// </summary>
    public void Deconstruct(
        out RealtimeEventIdentity Identity,
        out InferenceResourceFailure Error,
        out string? Parameter,
        out string? RelatedClientEventId)
    {
        Identity = this.Identity;
        Error = this.Error;
        Parameter = this.Parameter;
        RelatedClientEventId = this.RelatedClientEventId;
    }
}
