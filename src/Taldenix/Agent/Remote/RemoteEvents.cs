/*
 * Immutable records describe what the remote agent exchanges: a waiting message with its
 * attachments and previews, stream changes, prompt lists, task events, and prompts that can carry
 * optional typed payloads such as a confirm, form, secret or password request.
 */
using System.Text.Json;
using System.Linq;

namespace Taldenix.Agent.Remote;

public sealed record RemoteWaitingMessage
{
    /// <summary>
    /// Set to an empty list by the constructor, so messages built without an init value have no
    /// attachments.
    /// </summary>
    private readonly IReadOnlyList<string> _attachments;

    public RemoteWaitingMessage(Guid PromptId, string Text, int AttachmentCount)
    {
        this.PromptId = PromptId;
        this.Text = Text;
        this.AttachmentCount = AttachmentCount;
        _attachments = [];
    }

    public Guid PromptId { get; init; }
    public string Text { get; init; }
    public int AttachmentCount { get; init; }
    public IReadOnlyList<string> Attachments
    {
        get => _attachments;
        init => _attachments = value;
    }
    public JsonElement? Previews { get; init; }

    /// <summary>
    /// Previews is left out of equality, and attachments are compared element by element with
    /// ordinal string comparison rather than by list reference.
    /// </summary>
    public bool Equals(RemoteWaitingMessage? other)
    {
        return other is not null &&
            PromptId == other.PromptId &&
            Text == other.Text &&
            AttachmentCount == other.AttachmentCount &&
            Attachments.SequenceEqual(other.Attachments, StringComparer.Ordinal);
    }

    /// <summary>
    /// Only the attachment count is hashed, which stays consistent with Equals because equal
    /// sequences have equal counts.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(PromptId, Text, AttachmentCount, Attachments.Count);

    /// <summary>
    /// Only the three constructor values are returned; Attachments and Previews are not.
    /// </summary>
    public void Deconstruct(out Guid PromptId, out string Text, out int AttachmentCount)
    {
        PromptId = this.PromptId;
        Text = this.Text;
        AttachmentCount = this.AttachmentCount;
    }
}

public sealed record RemoteStreamChange(string Mode, string? Text);

public sealed record RemotePromptsState(IReadOnlyList<RemotePrompt> Prompts);

public sealed record RemoteTaskEvent(Guid TaskId, long Sequence, string Kind, string? Text, RemotePrompt? Prompt);

/// <summary>
/// Project, session and payload details are set afterwards through init properties.
/// </summary>
public sealed record RemotePrompt(
    Guid Id,
    string FeatureName,
    string Kind,
    string Title,
    string? Message = null)
{
    public Guid? ProjectId { get; init; }
    public string? ProjectName { get; init; }
    public Guid? SessionId { get; init; }
    public string? SessionTitle { get; init; }
    public RemoteConfirm? Confirm { get; init; }
    public RemoteAsk? Ask { get; init; }
    public RemoteForm? Form { get; init; }
    public RemoteSecret? Secret { get; init; }
    public RemoteConsent? Consent { get; init; }
    public RemoteUrlAction? UrlAction { get; init; }
    public RemotePassword? Password { get; init; }
}

public sealed record RemotePassword(string Asker, string? Command, string? Challenge);
