using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// The session's record of native resource observations, captured once no provider owns them.
/// </summary>
/// <remarks>
/// The session keeps what was last observed of a provider's native resources and hands the
/// observations back through <see cref="Restore(IInferencePayloadCodec)"/>, with no live
/// resource among them.
/// </remarks>
internal sealed record SessionResourcesHandoff(
    OperationSupport Coverage,
    string Diagnostic,
    InferencePayload Resources)
{
    /// <summary>Freezes the view's observations into a payload.</summary>
    /// <remarks>
    /// Refused while a provider still owns resources or any resource is live.
    /// </remarks>
    internal static SessionResourcesHandoff Capture(NativeResourceView view, bool hasOwners, IInferencePayloadCodec codec)
    {
        // A single live resource blocks the capture even when no provider owner is reported.
        if (hasOwners || view.Resources.Values.Any(resource => resource.Live))
        {
            throw new NotSupportedException("Native resources still belong to a live provider. Retry handoff after their provider ownership ends.");
        }

        // Ordinal order keeps the payload's bytes deterministic.
        NativeResource[] resources = [.. view.Resources.Values.OrderBy(resource => resource.Key.ExecutionContextId).ThenBy(resource => resource.Key.ResourceId, StringComparer.Ordinal)];
        var payload = new InferencePayload(
            codec.CurrentFormat("inference.agent-resources"),
            JsonSerializer.SerializeToUtf8Bytes(resources, SessionsJson.Default.NativeResourceArray));
        var handoff = new SessionResourcesHandoff(view.Coverage, view.Diagnostic, payload);
        // The codec check and the checks in Validate run on the bytes just written, so a capture
        // that cannot be restored fails now, not at restore time.
        handoff.Validate(codec);
        return handoff;
    }

    internal NativeResource[] Read(IInferencePayloadCodec codec)
    {
        // A null payload or format is rejected here instead of failing on a null dereference
        // below.
        var format = Resources?.Format ?? throw new InvalidDataException("Resource handoff has no resource payload.");
        // Both the kind and the codec's support are checked, so a payload from another kind or an
        // unsupported format version is rejected.
        if (format.Kind != "inference.agent-resources" || !codec.CanDecode(format))
        {
            throw new InferencePayloadFormatException(format);
        }

        // A JSON null literal deserializes to null and is refused; an empty array passes and
        // restores an empty view.
        return JsonSerializer.Deserialize(Resources!.Content.Span, SessionsJson.Default.NativeResourceArray)
            ?? throw new InvalidDataException("Resource handoff has no resources.");
    }

    internal void Validate(IInferencePayloadCodec codec)
    {
        var observations = Read(codec);
        // Keys must be distinct, since the ToImmutableDictionary call in Restore throws on a
        // duplicate key.
        if (!Enum.IsDefined(Coverage) || observations.Any(resource => resource is null || resource.Key is null ||
            resource.Key.ExecutionContextId == Guid.Empty || string.IsNullOrWhiteSpace(resource.Key.ResourceId) ||
            resource.Reported is null || resource.Reported.Support is null ||
            resource.Reported.ResourceId != resource.Key.ResourceId || !Enum.IsDefined(resource.Reported.State) ||
            resource.Live || resource.StopRequested) ||
            observations.Select(resource => resource.Key).Distinct().Count() != observations.Length)
        {
            throw new InvalidDataException("Resource handoff requires valid historical observations without live ownership.");
        }
    }

    internal NativeResourceView Restore(IInferencePayloadCodec codec)
    {
        // The payload is decoded twice, once in Validate and once here, and only a fully validated
        // payload becomes a view.
        Validate(codec);
        return new NativeResourceView(Coverage, Diagnostic,
            Read(codec).ToImmutableDictionary(resource => resource.Key));
    }
}
