/*
 * Holds shared vocabulary for the session store: a durability choice, the database file name, and
 * enums describing peer messages, input origins, claim acceptance, selection, usage purpose and
 * receipts, and work-stop operations and states.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;

namespace Taldenix.Agent.Host.Core.Session;

public enum SessionDurability { Fast, Safe }


public static class SessionStoreFiles
{
    /// <summary>
    /// The SQLite database file name used for a session store.
    /// </summary>
    public const string Database = "agent-ds.sqlite3";
}

public enum PeerMessageKind { Notification, Question, AnsweredByUser }
public enum InputOriginKind
{
    User,
    Worker,
    Application,
    Communication,
    ToolReturn,
    HumanDismissal,
    WorkStop
}
public enum InputAcceptance { Claimed, Accepted, Rejected, Unknown, WaitingForTurnStart, Dispatching }
public enum SessionSelectionStatus { Selected, Paused, StorageFailed, Unavailable }
public enum UsagePurpose { Ordinary, ProviderStarted, Compaction }
public enum UsageReceiptState { Pending, Final, Unknown }

public enum WorkStopOperation
{
    HostUpgrade,
    CoreReplacement,
    Quit,
    Restart,
    DataStoreMove
}

public enum WorkStopState { Waiting, Proceeding, Completed, Cancelled }
