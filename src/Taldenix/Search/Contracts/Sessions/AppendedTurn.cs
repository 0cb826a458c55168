/*
 * Immutable record holding one history node together with lists of preview descriptors and
 * attachment grants.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record AppendedTurn(
    HistoryNodeRowDto Node,
    System.Collections.Generic.IReadOnlyList<PreviewDescriptorDto> Previews,
    System.Collections.Generic.IReadOnlyList<AttachmentGrantRowDto> Grants);
