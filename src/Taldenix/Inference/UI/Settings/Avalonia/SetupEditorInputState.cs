using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.UI.Settings.Avalonia;

/// <summary>The text each field input holds between edits, by field id, shared by the inputs of one
/// editor so that a re-created input keeps what the user typed.</summary>
public sealed class SetupEditorInputState
{
    private readonly Dictionary<string, Input> inputs = new(StringComparer.Ordinal);

    /// <summary>The input of one field, made on first use.</summary>
    public Input Get(string fieldId)
    {
        if (!inputs.TryGetValue(fieldId, out var input)) inputs[fieldId] = input = new Input();
        return input;
    }

    /// <summary>One field's typed text, its secret, and the issues of its last edit.</summary>
    public sealed class Input
    {
        public string Text { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;
        /// <summary>Whether the text holds an edit the settings have not accepted yet.</summary>
        public bool Pending { get; set; }
        /// <summary>Whether the text was seeded from the field once.</summary>
        public bool Initialized { get; set; }
        public IReadOnlyList<SetupIssue> Issues { get; set; } = [];
    }
}

/// <summary>A typed number edit: the text as typed, the number it reads as, or why it reads as none.</summary>
public sealed record SetupNumberEdit<T>(string Text, T? Value, string? Error) where T : struct;
