using System;

namespace Taldenix.Agent.Common.UI.Dialogs;

/// <summary>
/// The style class a _DialogSize_ becomes: the whole presentation vocabulary of a modal, sitting where
/// the modal machinery lives rather than beside whoever consumes the dialog.
/// </summary>
public static class DialogSizes
{
    /// <summary>
    /// An undefined enum value, such as one cast from an integer, throws instead of falling back to
    /// a default class.
    /// </summary>
    public static string StyleClass(this DialogSize size) => size switch
    {
        DialogSize.Narrow => "dialog-narrow",
        DialogSize.Medium => "dialog-medium",
        DialogSize.Wide => "dialog-wide",
        _ => throw new ArgumentOutOfRangeException(nameof(size), size, "Not a dialog size.")
    };
}
