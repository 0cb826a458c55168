namespace Taldenix.Search.Service.Storage;

/// <summary>A user action's durable idempotency state.</summary>
public sealed class MutationOutcomeRow
{
    public Guid MutationId { get; set; }
    /// <summary>
    /// Lets a repeated mutation id be checked against the request first recorded for it.
    /// </summary>
    public string? RequestSha256 { get; set; }
    public int State { get; set; }
    public string? Result { get; set; }
}
