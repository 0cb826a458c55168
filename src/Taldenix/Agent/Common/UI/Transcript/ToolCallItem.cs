using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace Taldenix.Agent.Common.UI.Transcript;

/// <summary>A tool invocation in the transcript.</summary>
public sealed record ToolCallItem(
    string Title,
    ToolCallStatus Status,
    string? Input = null,
    string? Output = null,
    string? Error = null);
