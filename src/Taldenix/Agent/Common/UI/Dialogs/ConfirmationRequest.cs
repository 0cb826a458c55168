using Avalonia.Controls;

namespace Taldenix.Agent.Common.UI.Dialogs;

/// <summary>The parameters of a confirmation: a title, the question, the answers.</summary>
/// <remarks>
/// Confirming deletion -- or anything else an application must ask about before it happens -- is the
/// same modal conversation everywhere: present the question, wait for an answer, continue or not. This
/// is that conversation as data, so every caller asks the question the same way and differs only in
/// its wording. Whether the confirming answer is destructive is a property the presentation acts on
/// rather than colour decided at the call site.
/// </remarks>
public sealed record ConfirmationRequest(
    string Title,
    string Message,
    string Confirmation = "Delete",
    bool Destructive = true,
    Control? Details = null)
{
    /// <summary>A caller-chosen presentation size.</summary>
    public DialogSize Size { get; init; }
}
