using System.Text.Json;

namespace Taldenix.Agent.Remote;

/// <summary>The labels of a confirm prompt's two answers; null keeps the client's own.</summary>
public sealed record RemoteConfirm(string? ConfirmLabel, string? DenyLabel);

/// <summary>The questions of an ask prompt, in the order they are shown.</summary>
public sealed record RemoteAsk(IReadOnlyList<RemoteQuestion> Questions);

/// <summary>
/// One question: Choices lists the offered answers, Multiple allows several, FreeText allows a
/// typed one, and Recommended marks the answers suggested first.
/// </summary>
public sealed record RemoteQuestion(
    string Text,
    IReadOnlyList<string>? Choices,
    bool Multiple,
    bool FreeText,
    bool Required,
    IReadOnlyList<string>? Recommended);

/// <summary>The fields of a form prompt, in the order they are shown.</summary>
public sealed record RemoteForm(IReadOnlyList<RemoteFormField> Fields);

/// <summary>
/// One form field; Kind (see RemoteFormFieldKinds) picks which of the optional limits apply, and
/// Default carries the field's default value as JSON.
/// </summary>
public sealed record RemoteFormField(string Kind, string Name, string Title)
{
    public string? Description { get; init; }
    public bool Required { get; init; }
    public JsonElement? Default { get; init; }
    public int? MinLength { get; init; }
    public int? MaxLength { get; init; }
    public string? Format { get; init; }
    public double? Minimum { get; init; }
    public double? Maximum { get; init; }
    public IReadOnlyList<RemoteFormChoice>? Choices { get; init; }
    public int? MinItems { get; init; }
    public int? MaxItems { get; init; }
}

/// <summary>One offered answer of a choice field: the value sent back and the label shown.</summary>
public sealed record RemoteFormChoice(string Value, string Label);

/// <summary>Names the wire kind a record travels as.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class RemoteRecordAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
