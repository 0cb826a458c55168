using System;
using Avalonia.Controls;

namespace Taldenix.Agent.Common.UI.Dialogs;

/// The parts of a sheet: a title, its content, an optional footer and
/// description, and an optional guard consulted before dismissal.
public sealed record SheetRequest(string Title, Control Content, Control? Footer = null, string? Description = null, Func<bool>? CanDismiss = null)
{
    public DialogSize Size { get; init; } = DialogSize.Medium;
}
