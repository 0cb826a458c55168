/*
 * Defines the operations a ticket backend offers to the rest of the program. These are reading,
 * searching and listing tickets, creating and editing them, moving, retyping and transitioning
 * them, and linking and unlinking them. It also covers changing checklists, posting and listing
 * comments, and listing, reading and attaching files. Tickets are addressed by a string key and
 * attachments by an id, and every call takes an optional cancellation token.
 */
namespace Taldenix.Tickets;

public interface ITicketProvider
{
    Task<Ticket> GetAsync(string key, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Ticket>> SearchAsync(TicketQuery query, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Ticket>> ListChildrenAsync(string parentKey, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TicketStatus>> ListStatusesAsync(string projectKey, CancellationToken cancellationToken = default);
    Task<Ticket> CreateAsync(string projectKey, TicketType type, TicketDraft draft, CancellationToken cancellationToken = default);
    Task UpdateAsync(string key, TicketEdit edit, CancellationToken cancellationToken = default);
    /// <summary>
    /// parentKey is nullable, so a move can be requested without naming any parent.
    /// </summary>
    Task<string> MoveAsync(string key, string? parentKey, CancellationToken cancellationToken = default);
    Task<TicketType> ChangeTypeAsync(string key, TicketType type, CancellationToken cancellationToken = default);
    Task TransitionAsync(string key, string status, CancellationToken cancellationToken = default);
    Task LinkAsync(string key, TicketLinkType type, string otherKey, CancellationToken cancellationToken = default);
    Task UnlinkAsync(string key, TicketLinkType type, string otherKey, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ChecklistItem>> ChangeChecklistAsync(string key, ChecklistChange change, CancellationToken cancellationToken = default);
    /// <summary>
    /// replyTo is nullable, so a comment can be posted without naming another one.
    /// </summary>
    Task<TicketComment> CommentAsync(string key, string body, string? replyTo, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TicketComment>> ListCommentsAsync(string key, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TicketAttachment>> ListAttachmentsAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// maxBytes gives the caller an upper bound on how much attachment content is read.
    /// </summary>
    Task<TicketAttachmentContent> ReadAttachmentAsync(string id, long maxBytes, CancellationToken cancellationToken = default);
    Task<TicketAttachment> AttachAsync(string key, string fileName, Stream content, CancellationToken cancellationToken = default);
}
