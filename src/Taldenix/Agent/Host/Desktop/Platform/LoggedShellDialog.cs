using Serilog;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>
/// The dialog for a host without a desktop. Nobody can answer the prompt, so it is logged
/// and answered right away with its default button instead of being left pending.
/// </summary>
/// <param name="logger">The logger the unanswered prompt is written to.</param>
internal sealed class LoggedShellDialog(ILogger logger) : INativeShellDialog
{
    /// <inheritdoc />
    public Task<string> ShowAsync(NativeShellDialogRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A cancelled caller gets an exception rather than the default answer.
        cancellationToken.ThrowIfCancellationRequested();
        logger.Warning("Headless, nobody can answer the dialog {DialogTitle}: {DialogMessage}; it answers {DialogDefault}",
            request.Title, request.Message, request.DefaultButton.Label);
        // Completes synchronously with the default button's id, so the caller never waits on a
        // prompt nobody can answer.
        return Task.FromResult(request.DefaultButtonId);
    }
}
