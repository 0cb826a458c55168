using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
///     Host-owned projection of one plugin's SDK surface declaration.
/// </summary>
public sealed record PluginSurfaceDeclaration(
    string                           Id,
    string                           DisplayName,
    string                           Icon,
    string                           Scope,
    string                           Presence,
    string                           Placement,
    ImmutableArray<PluginStartupAttachment> StartupAttachments,
    PluginPanelNavigation            Navigation = PluginPanelNavigation.FollowSelectedContext
)
{
    /// <summary>
    /// Kept out of the positional parameters, so the constructor and Deconstruct never carry it: it
    /// defaults to false unless set in an object initializer or a with expression. Record equality
    /// and ToString still include it, so two declarations that differ only here compare unequal. A
    /// with expression on an instance copies its current value unless it is set again.
    /// </summary>
    public bool Tabless { get; init; }
}

/// <summary>
///     Host-owned mirror of the SDK's startup attachment shape.
/// </summary>
public sealed record PluginStartupAttachment(
    string                Id,
    PluginStartupTarget   Target,
    string                Presentation,
    PluginPlaceholder     Placeholder
);

/// <summary>
///     Host-owned mirror of the SDK's startup target shape.
/// </summary>
public sealed record PluginStartupTarget(
    string                          Name,
    ImmutableArray<string> Tags
);

/// <summary>
///     Host-owned mirror of the SDK's placeholder hint shape.
/// </summary>
public sealed record PluginPlaceholder(
    double? Width,
    double  Height
);

/// <summary>
///     One discovery/review problem already classified by the SDK-owned
///     plugin manifest boundary. Core treats this as a pass-through
///     value.
/// </summary>
public sealed record PluginDiscoveryProblem(
    string SourceLocation,
    string Code,
    string Message
);
