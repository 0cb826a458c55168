namespace Taldenix.Agent.Sdk;

/// <summary>
/// Opening failure carrying structured evidence instead of an assembly/type exception string.
/// A previous-version retry may be offered only when the evidence shows a verified previous image
/// or an unchanged legacy image.
/// </summary>
public sealed class CoreStoreOpeningException : IOException
{
    /// <summary>
    /// The base message falls back to a generic text when the evidence message is null, so callers
    /// always get a non-null exception message.
    /// </summary>
    public CoreStoreOpeningException(CoreStoreOpeningEvidence evidence)
        : base(evidence.Message ?? "The selected Memory store could not be opened.")
    {
        Evidence = evidence;
    }

    public CoreStoreOpeningEvidence Evidence { get; }

    /// <summary>
    /// True only for a verified previous image or an unchanged legacy image; every other evidence
    /// kind gives false.
    /// </summary>
    public bool PreviousVersionMayOpen =>
        Evidence.Kind is CoreStoreEvidenceKind.PreviousImageVerified or
            CoreStoreEvidenceKind.LegacyImageUnchanged;
}
