using System.Globalization;
using System.Numerics;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace Taldenix.Inference.UI.Settings.Avalonia;

/// <summary>A number field with its own increase and decrease steps. This field holds the value as
/// text that is already the value: the arrows raise or lower the shown text by one step, and a typed edit
/// is the text itself.</summary>
/// <typeparam name="T">The value's type; one editor decides what a whole number and a decimal number mean.</typeparam>
public sealed partial class SetupNumberInput<T> : UserControl where T : struct, INumber<T>, IMinMaxValue<T>
{
    /// <summary>The valid range, when there is one.</summary>
    public T? Minimum { get; }

    /// <summary>The valid range, when there is one.</summary>
    public T? Maximum { get; }

    /// <summary>What one step of each arrow raises or lowers the value by.</summary>
    public T Step { get; }

    /// <summary>Whether a number must be entered.</summary>
    public bool Required { get; }

    /// <summary>The text in the field now, for reporting a step or a typed edit.</summary>
    public string Text => this.box.Text ?? string.Empty;

    /// <summary>Shows a value as the text a person can read back, with the disabled and invalid marking.</summary>
    /// <param name="text">The text to show, already normalized for the value it is.</param>
    /// <param name="isDisabled">Whether this number is not included.</param>
    /// <param name="isInvalid">Whether the typed number is unacceptable.</param>
    public void Show(string text, bool isDisabled, bool isInvalid)
    {
        this.disabled = isDisabled;
        this.invalid = isInvalid;
        // Stored before the write so OnTextChanged compares against the new text.
        this.shown = text;
        // Writing only on a difference avoids a text change for a value already shown.
        if (this.box.Text != text)
        {
            // Marks the write as ours, so OnTextChanged does not echo it back as a user edit.
            this.syncing = true;
            this.box.Text = text;
            this.syncing = false;
        }

        this.box.IsEnabled = !isDisabled;
        this.box.Classes.Set("invalid", isInvalid);
        // A disabled field turns both steps off, whatever the range allows.
        this.decrease.IsEnabled = !isDisabled && this.CanStep(false);
        this.increase.IsEnabled = !isDisabled && this.CanStep(true);
    }
}

/// <summary>A number field with its own increase and decrease steps; see the public members for the contract.</summary>
public sealed partial class SetupNumberInput<T>
{
    /// <summary>The wrapper's decrease step.</summary>
    private readonly Button decrease;

    /// <summary>The wrapper's increase step.</summary>
    private readonly Button increase;

    /// <summary>The field itself.</summary>
    private readonly TextBox box;

    /// <summary>Whether the shown text is being changed by <see cref="Show"/> rather than by the user.</summary>
    private bool syncing;

    /// <summary>The text that was last shown, so a step knows the number it is stepping.</summary>
    private string? shown;

    /// <summary>Whether the field is disabled, kept so an edit on it can be ignored.</summary>
    private bool disabled;

    /// <summary>Whether the field is showing an invalid number.</summary>
    private bool invalid;

    /// <summary>A number field labelled <paramref name="label"/>, kept within the range where one is given.</summary>
    public SetupNumberInput(string label, T? minimum, T? maximum, T step, bool required)
    {
        this.Minimum = minimum;
        this.Maximum = maximum;
        this.Step = step;
        this.Required = required;
        this.box = new TextBox { MinWidth = 80 };
        AutomationProperties.SetName(this.box, label);
        this.decrease = new Button { Content = "\u2212" };
        this.increase = new Button { Content = "+" };
        AutomationProperties.SetName(this.decrease, "Decrease " + label);
        AutomationProperties.SetName(this.increase, "Increase " + label);
        this.decrease.Click += this.OnDecreaseClick;
        this.increase.Click += this.OnIncreaseClick;
        this.box.TextChanged += this.OnTextChanged;
        this.box.KeyDown += this.OnBoxKeyDown;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        row.Children.Add(this.decrease);
        row.Children.Add(this.box);
        row.Children.Add(this.increase);
        this.Classes.Add("inference-settings-number");
        this.Content = row;
    }

    /// <summary>Reads typed text as a number: empty is no number (refused when one is required),
    /// anything else must be a number within the range.</summary>
    private SetupNumberEdit<T> Parse(string text)
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return new SetupNumberEdit<T>(text, null, this.Required ? "A number is required." : null);
        }

        if (!T.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out T value))
        {
            return new SetupNumberEdit<T>(text, null, "Enter a number.");
        }

        if (this.Minimum is { } low && value < low || this.Maximum is { } high && value > high)
        {
            return new SetupNumberEdit<T>(text, value, $"Enter a number from {Format(this.Minimum) ?? "any"} to {Format(this.Maximum) ?? "any"}.");
        }

        return new SetupNumberEdit<T>(text, value, null);
    }

    /// <summary>The number the field shows now, or none when its text is not one.</summary>
    private T? Current() => this.Parse(this.Text) is { Value: { } value, Error: null } ? value : null;

    /// <summary>Whether a step up (or down) stays within the range.</summary>
    private bool CanStep(bool up) => this.Current() is not { } value
        || (up ? this.Maximum is not { } high || value < high : this.Minimum is not { } low || value > low);

    /// <summary>Raises or lowers the shown number by one step, held within the range; the new text is
    /// reported as an edit like a typed one.</summary>
    private void StepBy(bool up)
    {
        if (this.disabled || !this.CanStep(up)) return;
        T value = this.Current() ?? this.Minimum ?? T.Zero;
        value = up ? value + this.Step : value - this.Step;
        if (this.Maximum is { } high && value > high) value = high;
        if (this.Minimum is { } low && value < low) value = low;
        this.box.Text = Format(value);
    }

    /// <summary>Raised when an edit changes the number.</summary>
    public event EventHandler<SetupNumberEdit<T>>? Edited;

    /// <summary>Raised when the decrease step is chosen.</summary>
    private void OnDecreaseClick(object? sender, RoutedEventArgs arguments) => this.StepBy(false);

    /// <summary>Raised when the increase step is chosen.</summary>
    private void OnIncreaseClick(object? sender, RoutedEventArgs arguments) => this.StepBy(true);

    /// <summary>Raised when the text changes, other than from <see cref="Show"/>.</summary>
    private void OnTextChanged(object? sender, TextChangedEventArgs arguments)
    {
        string text = this.box.Text ?? string.Empty;
        // Typing back to exactly the shown text raises nothing, nor does any change while disabled
        // or syncing.
        if (!this.syncing && !this.disabled && text != this.shown)
        {
            this.Edited?.Invoke(this, this.Parse(text));
        }
    }

    /// <summary>Raised for an arrow key; the field is where the number is.</summary>
    private void OnBoxKeyDown(object? sender, KeyEventArgs args)
    {
        switch (args.Key)
        {
            case Key.Up:
            case Key.Down:
                // The parent does not also scroll the settings on an arrow the field uses to step.
                args.Handled = true;
                // Up raises the value and Down lowers it, the same as the buttons.
                this.StepBy(args.Key == Key.Up);
                break;
        }
    }

    /// <summary>The number as text a person reads back, invariant so `512` is `512` and `0,5` is not.</summary>
    private static string? Format(T? value) => value.HasValue ? value.Value.ToString(null, CultureInfo.InvariantCulture) : null;

    /// <summary>Normalizes decimal text for comparison, so `0.500` and `.5` do not read as different from one another.</summary>
    private static string NormalizeDecimal(string text)
    {
        text = text.Trim();
        // The sign is read before it is trimmed away.
        bool negative = text.StartsWith('-');
        // Every leading sign is dropped, so "+-5" reads as "5" and "--5" as "-5".
        text = text.TrimStart('+', '-');
        // Only '.' separates decimals, and anything past a second dot is dropped: "1.2.3" becomes
        // "1.2".
        string[] parts = text.Split('.');
        string whole = parts[0].TrimStart('0');
        string decimals = parts.Length > 1 ? parts[1].TrimEnd('0') : string.Empty;
        // ".5" has an empty whole part, which becomes "0", giving "0.5"; "007" gives "7".
        if (whole.Length == 0)
        {
            whole = "0";
        }

        // The minus is kept only for a non-zero value, so "-0.000" gives "0" while "-0.500" gives
        // "-0.5".
        return (negative && (whole != "0" || decimals.Length > 0) ? "-" : string.Empty) + whole + (decimals.Length > 0 ? "." + decimals : string.Empty);
    }
}
