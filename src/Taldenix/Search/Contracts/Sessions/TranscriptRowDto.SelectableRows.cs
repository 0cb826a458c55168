using System.Text.Json.Serialization;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// A selectable transcript row the model may return to the UI. The concrete
/// kinds below are the closed set of things the assistant may ask to see:
/// an attachment grant the user minted, or a model's token-usage report.
/// The discriminator is the unqualified type name on the wire.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(AttachmentGrantRowDto), nameof(AttachmentGrantRowDto))]
[JsonDerivedType(typeof(UsageSummaryRowDto), nameof(UsageSummaryRowDto))]
public abstract record TranscriptRowDto;
