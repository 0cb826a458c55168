/*
 * Wraps a ComboBox or AutoCompleteBox in a Border that takes Border styles plus the picker-chip
 * class.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;

namespace Taldenix.Agent.Host.Ui.Components;

/// <summary>Visual chrome for an attached picker.</summary>
public sealed class PickerChip : Border
{
    public PickerChip(ComboBox picker) : this((Control)picker) { }
    public PickerChip(AutoCompleteBox picker) : this((Control)picker) { }

    protected override Type StyleKeyOverride => typeof(Border);

    private PickerChip(Control picker)
    {
        ArgumentNullException.ThrowIfNull(picker);
        Classes.Add("picker-chip");
        Child = picker;
        // Binding to the picker's own IsVisible hides the chip chrome whenever the picker is
        // hidden.
        Bind(IsVisibleProperty, picker.GetObservable(IsVisibleProperty));
    }
}
