namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// The command-line option and environment variables that mark a run without a user interface.
/// </summary>
public static class HeadlessRun
{
    /// <summary>The command-line option that requests a headless run.</summary>
    public const string Option = "--headless";

    /// <summary>The environment variable that, set to <c>1</c>, marks an inherited headless run.</summary>
    public const string EnvironmentVariable = "TALDENIX_HEADLESS";

    /// <summary>The environment variable naming the service unit the run belongs to.</summary>
    public const string ServiceUnitVariable = "TALDENIX_SERVICE_UNIT";

    /// <summary>Whether the process inherited a headless run from its environment.</summary>
    public static bool Inherited => Environment.GetEnvironmentVariable(EnvironmentVariable) == "1";

    /// <summary>The service unit the run belongs to, or <c>null</c> when unset or empty.</summary>
    public static string? ServiceUnit =>
        Environment.GetEnvironmentVariable(ServiceUnitVariable) is { Length: > 0 } unit ? unit : null;
}
