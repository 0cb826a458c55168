namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>One button of a <see cref="NativeShellDialogRequest"/>: a stable <see cref="Id"/> the caller routes the answer by, the label the button is rendered with.</summary>
/// <param name="Id">The routing key the caller gets back; non-empty.</param>
/// <param name="Label">The button's label; non-empty.</param>
internal sealed record NativeShellDialogButton(string Id, string Label);

/// <summary>A native message dialog request: a title, a message, and one to <see cref="MaximumButtons"/> buttons, one of them the default. The text may hold anything except a NUL character.</summary>
internal sealed record NativeShellDialogRequest
{
	/// <summary>The most buttons one dialog offers.</summary>
	internal const int MaximumButtons = 3;

	/// <param name="title">The dialog's title bar text; non-null.</param>
	/// <param name="message">The dialog's message; non-null. May span lines.</param>
	/// <param name="buttons">One to <see cref="MaximumButtons"/> buttons, each a distinct id and label.</param>
	/// <param name="defaultButtonId">The id of the default button; one of <paramref name="buttons"/>' ids.</param>
	public NativeShellDialogRequest(string title, string message, IReadOnlyList<NativeShellDialogButton> buttons, string defaultButtonId)
	{
		ArgumentNullException.ThrowIfNull(title);
		ArgumentNullException.ThrowIfNull(message);
		ArgumentNullException.ThrowIfNull(buttons);
		ArgumentNullException.ThrowIfNull(defaultButtonId);
		var count = buttons.Count;
		// Zero or more than MaximumButtons buttons fail; for example, four buttons are rejected.
		if (count is 0 or > MaximumButtons)
			throw new ArgumentException($"A native shell dialog must have between 1 and {MaximumButtons} buttons.", nameof(buttons));
		foreach (var button in buttons)
		{
			ArgumentNullException.ThrowIfNull(button, nameof(buttons));
			// Ids are checked only for being present and non-empty; labels are also checked for
			// NUL characters below.
			ArgumentException.ThrowIfNullOrEmpty(button.Id, nameof(buttons));
			ArgumentException.ThrowIfNullOrEmpty(button.Label, nameof(buttons));
			RejectNul(button.Label, nameof(buttons));
		}
		// Ids and labels must each be unique by ordinal comparison, so two buttons that differ
		// only in case count as distinct.
		if (buttons.Select(static button => button.Id).Distinct(StringComparer.Ordinal).Count() != buttons.Count
			|| buttons.Select(static button => button.Label).Distinct(StringComparer.Ordinal).Count() != buttons.Count)
			throw new ArgumentException("Native shell dialog buttons must have distinct ids and distinct labels.", nameof(buttons));
		// Checking the default id here is what lets DefaultButton use First without failing.
		if (!buttons.Any(button => string.Equals(button.Id, defaultButtonId, StringComparison.Ordinal)))
			throw new ArgumentException("The default button id must name one of the buttons.", nameof(defaultButtonId));
		RejectNul(title, nameof(title));
		RejectNul(message, nameof(message));
		Title = title;
		Message = message;
		// The buttons are copied, so later changes to the caller's list do not reach the request.
		Buttons = buttons.ToArray().AsReadOnly();
		DefaultButtonId = defaultButtonId;
	}

	public string Title { get; }

	public string Message { get; }

	public IReadOnlyList<NativeShellDialogButton> Buttons { get; }

	public string DefaultButtonId { get; }

	internal NativeShellDialogButton DefaultButton => Buttons.First(button => string.Equals(button.Id, DefaultButtonId, StringComparison.Ordinal));

	private static void RejectNul(string value, string parameter)
	{
		if (value.Contains('\0', StringComparison.Ordinal))
			throw new ArgumentException("Native shell dialog text cannot contain NUL characters.", parameter);
	}
}

/// <summary>The preferred native shell's message dialog. Implementations either render the request and return the chosen button's id, or refuse the request (no answer).</summary>
internal partial interface INativeShellDialog
{
	/// <summary>Shows the dialog and waits for an answer.</summary>
	/// <param name="request">The rendering; may name up to three buttons, each routed by its own id.</param>
	/// <param name="cancellationToken">Cancels the wait, reporting no answer.</param>
	/// <returns>The chosen button's id, or null when no button was chosen.</returns>
	Task<string?> ShowAsync(NativeShellDialogRequest request, CancellationToken cancellationToken);
}
