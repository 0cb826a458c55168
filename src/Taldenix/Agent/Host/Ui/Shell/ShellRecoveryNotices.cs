using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// The process-lifetime handoff of recovery messages to the displayed shell window.
/// Startup saves a notice; the window claims it once and reports when it has been shown.
/// </summary>
public sealed class ShellRecoveryNotices
{
    private readonly object gate = new();
    private ToastNotification? previousRun;
    private ToastNotification? rollback;

    /// <summary>
    /// A later notice replaces an unclaimed earlier one.
    /// </summary>
    public void SetPreviousRunNotice(ToastNotification notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        lock (gate)
        {
            previousRun = notice;
        }
    }

    /// <summary>Raised after the displayed shell renders the saved notice.</summary>
    public event Action? PreviousRunNoticeShown;

    /// <summary>Reports that the displayed shell rendered the saved notice.</summary>
    public void ReportPreviousRunNoticeShown() => PreviousRunNoticeShown?.Invoke();

    /// <summary>Claims the saved notice exactly once.</summary>
    public ToastNotification? TakePreviousRunNotice()
    {
        lock (gate)
        {
            ToastNotification? taken = previousRun;
            previousRun = null;
            return taken;
        }
    }

    public void SetRollbackNotice(ToastNotification notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        lock (gate)
        {
            rollback = notice;
        }
    }

    /// <summary>Raised after the displayed shell renders the rollback notice.</summary>
    public event Action? RollbackNoticeShown;

    public void ReportRollbackNoticeShown() => RollbackNoticeShown?.Invoke();

    /// <summary>
    /// Claims the rollback notice exactly once, like the previous-run notice.
    /// </summary>
    public ToastNotification? TakeRollbackNotice()
    {
        lock (gate)
        {
            ToastNotification? taken = rollback;
            rollback = null;
            return taken;
        }
    }
}
