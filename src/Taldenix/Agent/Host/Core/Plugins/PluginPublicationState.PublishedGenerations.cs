/*
 * Two immutable records carry the result of publishing plugins: one describes a single candidate's
 * generation, and the other maps keys to those generations under a revision number. Each
 * generation holds its settings, optional single parts such as its response queue, and
 * ordinal-keyed tables of services, surfaces, commands, instructions and tools. Collections
 * default to empty instances, so readers can enumerate them without null checks. Optional parts
 * stay null when absent.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Immutable handoff from candidate commit to host publication.
/// </summary>
public sealed record PublishedPluginGeneration(
    CandidateKey Candidate,
    Guid GenerationId,
    Settings.PreparedSettings Settings)
{
    /// <summary>
    /// Null when the generation has no response queue, in which case the response dispatcher skips
    /// this generation.
    /// </summary>
    internal PublishedPluginResponses? Responses { get; init; }
    internal PublishedCoreReadiness? CoreReadiness { get; init; }
    internal PublishedCoreHandoff? CoreHandoff { get; init; }
    internal PublishedCoreDataStore? CoreDataStore { get; init; }
    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive and culture-independent, and the other
    /// explicitly created tables here follow the same rule.
    /// </summary>
    internal ImmutableDictionary<string, PublishedCoreService> CoreServices { get; init; } =
        ImmutableDictionary.Create<string, PublishedCoreService>(StringComparer.Ordinal);
    internal PluginAttachments? Attachments { get; init; }
    internal ImmutableDictionary<string, PublishedPluginSurface> Surfaces { get; init; } =
        ImmutableDictionary.Create<string, PublishedPluginSurface>(StringComparer.Ordinal);
    internal ImmutableDictionary<string, PublishedPluginCommand> Commands { get; init; } =
        ImmutableDictionary.Create<string, PublishedPluginCommand>(StringComparer.Ordinal);
    internal ImmutableDictionary<string, PublishedPluginInstruction> Instructions { get; init; } =
        ImmutableDictionary.Create<string, PublishedPluginInstruction>(StringComparer.Ordinal);
    internal ImmutableDictionary<string, PublishedPluginTool> Tools { get; init; } =
        ImmutableDictionary.Create<string, PublishedPluginTool>(StringComparer.Ordinal);
    internal ImmutableDictionary<string, PublishedPluginToolProducer> ToolSources { get; init; } =
        ImmutableDictionary.Create<string, PublishedPluginToolProducer>(StringComparer.Ordinal);
    /// <summary>
    /// This starts from the Empty instance, so it uses the default string key comparer rather than
    /// one supplied explicitly.
    /// </summary>
    internal ImmutableDictionary<string, string> ToolParameters { get; init; } = ImmutableDictionary<string, string>.Empty;
    internal ImmutableDictionary<string, PublishedToolHelp> ToolHelp { get; init; } =
        ImmutableDictionary.Create<string, PublishedToolHelp>(StringComparer.Ordinal);
    internal long Sequence { get; init; }
    internal ImmutableArray<BusTopicDeclaration> Topics { get; init; } = ImmutableArray<BusTopicDeclaration>.Empty;
    public ImmutableArray<SecretDeclaration> Secrets { get; init; } = ImmutableArray<SecretDeclaration>.Empty;
    public ImmutableArray<AccountDeclaration> Accounts { get; init; } = ImmutableArray<AccountDeclaration>.Empty;
    public ImmutableArray<PluginSettingsPageSurface> SettingsPages { get; init; } =
        ImmutableArray<PluginSettingsPageSurface>.Empty;
    public string? BuildIdentity { get; init; }
}

/// <summary>Owned result of publishing one host-core settings generation.</summary>
public sealed record PluginPublication(
    long Revision,
    Settings.PreparedSettings? CoreSettings,
    ImmutableDictionary<string, PublishedPluginGeneration> Generations)
{
    /// <summary>
    /// Starting value with revision 0, no core settings and no generations. It can be one shared
    /// instance because its members are init-only and its collections are immutable.
    /// </summary>
    public static PluginPublication Empty { get; } = new(0, null,
        ImmutableDictionary.Create<string, PublishedPluginGeneration>(StringComparer.Ordinal));

    internal ImmutableDictionary<string, CoreServiceProvider> CoreServiceProviders { get; init; } =
        ImmutableDictionary.Create<string, CoreServiceProvider>(StringComparer.Ordinal);
    /// <summary>
    /// Defaults to a plan built with 0 and no reservations.
    /// </summary>
    public StartupLayoutPlan StartupLayout { get; init; } =
        new(0, ImmutableArray<PluginStartupLayoutReservation>.Empty);
    public ImmutableArray<ToolWarning> ToolWarnings { get; init; } = ImmutableArray<ToolWarning>.Empty;
    /// <summary>
    /// Membership relies on PublishedPluginTool's equality, because a hash set decides duplicates
    /// by that equality.
    /// </summary>
    internal ImmutableHashSet<PublishedPluginTool> LeftOutTools { get; init; } =
        ImmutableHashSet<PublishedPluginTool>.Empty;
}
