
namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The exact service contract and package identity of the bundled left-navigation plane.</summary>
public static class NavigationRole
{
    public const string BundledPluginId = "com.dortevel.agent.navigation";
    public const string Id = "core.navigation";
    /// <summary>
    /// Contract pins version 1.0 and the navigation control interface.
    /// </summary>
    public static CoreServiceContract Contract { get; } = new(Id, new Version(1, 0), typeof(ILeftNavigationControl));

    /// <summary>Reproducible artifact directory for one bundled navigation version.</summary>
    public static string PackageDirectory(string version) => $"navigation-{version}";
}

/// <summary>The exact service contract and package identity of the bundled central conversation plane.</summary>
public static class ConversationRole
{
    public const string BundledPluginId = "com.dortevel.agent.conversation";
    public const string Id = "core.conversation";
    public static CoreServiceContract Contract { get; } = new(Id, new Version(1, 0), typeof(ICentralTranscriptView));

    /// <summary>Reproducible artifact directory for one bundled conversation version.</summary>
    public static string PackageDirectory(string version) => $"conversation-{version}";
    /// <summary>
    /// Sessions, navigation and conversation count as selection roles; session storage does not.
    /// </summary>
    internal static bool IsSelectionRole(string roleId) => roleId is SessionsRole.Id or NavigationRole.Id or Id;
}
