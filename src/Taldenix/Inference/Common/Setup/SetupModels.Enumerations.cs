namespace Taldenix.Inference.Common.Setup;

public enum SetupActionPurpose
{
    /// <summary>
    /// ContinueAuthentication and CancelAuthentication follow an Authenticate that returned
    /// NeedsInteraction.
    /// </summary>
    Authenticate,
    ContinueAuthentication,
    CancelAuthentication,
    CheckPrerequisites,
    DiscoverModels,
    Test,
    CheckReadiness,
    Install,
    Remove,
    Verify,
    Load,
    Unload,
    Stop,
}

public enum SetupActionState
{
    Completed,
    NeedsInteraction,
    Failed,
    Cancelled,
    Unavailable,
    /// <summary>The action ran but could not settle the state it looks at, or its id is not known.</summary>
    Unknown,
    /// <summary>The answer came after cancellation or retirement and no longer counts.</summary>
    Superseded,
}

public enum SetupChangeIntent
{
    Create,
    Edit,
}

public enum SetupChoiceState
{
    Completed,
    Unavailable,
    Failed,
    Cancelled,
    /// <summary>The page came after cancellation or retirement and no longer counts.</summary>
    Superseded,
}

public enum SetupCommitState
{
    Committed,
    Conflict,
    Invalid,
    Cancelled,
    Failed,
    /// <summary>
    /// Uncertain means the save may or may not have persisted; re-read the state before retrying.
    /// </summary>
    Uncertain,
}

public enum SetupEditState
{
    Applied,
    Invalid,
}

public enum SetupInstallState
{
    Installed,
    NotDownloaded,
    FilesMissing,
    NotSupported,
}

public enum SetupIssueSeverity
{
    Warning,
    Error,
}

public enum SetupPathSelectionKind
{
    File,
    Folder,
}

public enum SetupProviderGroup
{
    Subscription,
    ApiKey,
    ThisComputer,
    More,
}

public enum SetupSecretEditKind
{
    /// <summary>
    /// Keep is the default, so an unset secret edit leaves the stored secret unchanged.
    /// </summary>
    Keep,
    Replace,
    Clear,
}

/// <summary>Side effects an action may have.</summary>
[Flags]
public enum SetupSideEffect
{
    /// <summary>
    /// Flags combine bitwise, e.g. Network | PotentialBilling = 3; None (0) means the action has no
    /// listed side effects.
    /// </summary>
    None = 0,
    Network = 1,
    PotentialBilling = 2,
    BrowserInteraction = 4,
    ExternalCli = 8,
    Download = 16,
    LocalVerification = 32,
    ModelLoad = 64,
    ModelUnload = 128,
    TerminalStop = 256,
    /// <summary>
    /// DeleteFiles is destructive; check it before running Remove without confirmation.
    /// </summary>
    DeleteFiles = 512,
}
