using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

public sealed partial class CoreSwitchDialog
{
    private sealed partial class Modal
    {
        /// <summary>
        /// Draws one progress report: what is switched, the step of nine, the work-stop wait while
        /// sessions halt, the step's transfer and, once it ended, the outcome. Close is offered only
        /// after an outcome.
        /// </summary>
        internal void Show(CoreSwitchProgress progress, WorkStopView? stop)
        {
            title.Text = progress.Outcome switch
            {
                CoreSwitchOutcome.Switched => $"{progress.Label} switched",
                CoreSwitchOutcome.RolledBack => $"{progress.Label} was restored",
                CoreSwitchOutcome.Failed => $"{progress.Label} could not be switched",
                _ => $"Switching {progress.Label}",
            };
            description.Text = progress.Outcome is null
                ? $"{Reason(progress)}Taldenix is moving to {progress.Incoming}. Sessions resume when it is done."
                : $"{Reason(progress)}{(progress.Fallback is { } fallback && progress.Outcome != CoreSwitchOutcome.Switched ? $"{fallback} runs in its place." : string.Empty)}";
            stepName.Text = StepName(progress.Step);
            stepNumber.Text = $"Step {(int)progress.Step} of {CoreSwitchProgress.StepCount}";
            wait.Text = controls.Show(stop);
            wait.IsVisible = stop is not null;
            bar.IsIndeterminate = progress.Total is not > 0;
            bar.Value = progress.Total is > 0 and var total ? (double)(progress.Done ?? 0) / total : 0;
            detail.Text = progress.Done is { } done ? Count(done, progress.Total) : string.Empty;
            detail.IsVisible = progress.Done is not null;
            footer.IsVisible = progress.Outcome is not null;
        }
    }
}
