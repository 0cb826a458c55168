using System.Collections.Immutable;

namespace Taldenix.Agent.Sdk;

/// <summary>Four-segment decimal plugin version.</summary>
public sealed class PluginVersion
{
    private readonly ImmutableArray<string> numbers;
    private PluginVersion(string text, string[] numbers)
    {
        Text = text;
        // Stores the validated segments as text; comparison works on digits directly, so segments
        // of any length never overflow an integer.
        this.numbers = [.. numbers];
    }

    /// <summary>The original dot-separated text.</summary>
    public string Text { get; }

    /// <summary>Parses every component as a decimal number rather than a path or version range.</summary>
    public static PluginVersion Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string[] numbers = text.Split('.');
        if (numbers.Length != 4 || numbers.Any(number => !Numeric(number) || LeadingZero(number))) throw Invalid();
        return new(text, numbers);
    }

    /// <summary>Compares normalized decimals; it does not support missing components or prereleases.</summary>
    public int ComparePrecedenceTo(PluginVersion? other)
    {
        if (other is null) return 1;
        for (int index = 0; index < 4; index++)
        {
            int result = CompareNumber(numbers[index], other.numbers[index]);
            if (result != 0) return result;
        }
        return 0;
    }

    /// <summary>
    /// Without leading zeros, a longer digit run is the larger number; equal lengths compare as
    /// ordinal text, e.g. "10" &gt; "9" by length, "19" &gt; "12" ordinally.
    /// </summary>
    private static int CompareNumber(string left, string right)
        => left.Length == right.Length ? StringComparer.Ordinal.Compare(left, right) : left.Length.CompareTo(right.Length);

    private static bool Numeric(string value) => value.Length > 0 && value.All(char.IsAsciiDigit);
    private static bool LeadingZero(string value) => value.Length > 1 && value[0] == '0';
    private static FormatException Invalid() => new("A plugin version must be four dot-separated numbers, such as 11.0.10.0.");

    /// <summary>Orders versions by decimal precedence; a null version sorts first.</summary>
    public static IComparer<PluginVersion?> Precedence { get; } = Comparer<PluginVersion?>.Create(
        (left, right) => left is null ? right is null ? 0 : -1 : left.ComparePrecedenceTo(right));
}
