/*
 * Defines the exceptions raised when an explicit context cache cannot be used, or when a create,
 * expiry update or delete ends without a known outcome. Each exception carries what a caller needs
 * to reconcile afterwards: the cache reference or create correlation, an optional request id and
 * any observed result. The cancelled variants derive from OperationCanceledException and keep the
 * token, so existing cancellation handlers still catch them. The uncertain variants require the
 * causing exception. Mutation exceptions pass their evidence through
 * CacheMutationEvidence.Validate before storing it, so a mismatched result makes construction
 * throw.
 */
using System;
using System.Net;
using System.Threading;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public sealed class LlmContextCacheUnavailableException : Exception
{
    public LlmContextCacheUnavailableException(
        LlmContextCacheUnavailableReason reason,
        LlmExplicitCacheReference reference,
        HttpStatusCode? statusCode = null,
        string? requestId = null,
        Exception? innerException = null)
        : base("Explicit cache is unavailable; reconcile explicitly.", innerException)
    {
        // IsDefined rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(reason)) throw new ArgumentOutOfRangeException(nameof(reason));
        // A Missing reason accepts only a null status or 404. Missing with 500 throws, Missing
        // with null or 404 passes, and other reasons accept any status.
        if (reason == LlmContextCacheUnavailableReason.Missing &&
            statusCode is not null && statusCode != HttpStatusCode.NotFound)
            throw new ArgumentException("Missing cache evidence requires an absent status or HTTP not-found.", nameof(statusCode));
        Reason = reason;
        Reference = reference ?? throw new ArgumentNullException(nameof(reference));
        StatusCode = statusCode;
        RequestId = requestId;
    }

    public LlmContextCacheUnavailableReason Reason { get; }
    public LlmExplicitCacheReference Reference { get; }
    public HttpStatusCode? StatusCode { get; }
    public string? RequestId { get; }
}

public sealed class LlmContextCacheMutationCancelledException : OperationCanceledException
{
    public LlmContextCacheMutationCancelledException(
        LlmContextCacheMutation operation,
        LlmExplicitCacheReference reference,
        CancellationToken cancellationToken,
        Exception? innerException = null,
        string? requestId = null,
        LlmContextCache? observedUpdate = null,
        LlmContextCacheDeleteResult? observedDelete = null)
        : base("Cache mutation may have committed; reconcile explicitly.", innerException, cancellationToken)
    {
        // Validation runs after the base constructor but before any property is set, so invalid
        // evidence makes construction itself throw ArgumentException.
        CacheMutationEvidence.Validate(operation, reference, observedUpdate, observedDelete);
        Operation = operation; Reference = reference; RequestId = requestId;
        ObservedUpdate = observedUpdate; ObservedDelete = observedDelete;
    }

    public LlmContextCacheMutation Operation { get; }
    public LlmExplicitCacheReference Reference { get; }
    public string? RequestId { get; }
    public LlmContextCache? ObservedUpdate { get; }
    public LlmContextCacheDeleteResult? ObservedDelete { get; }
}

public sealed class LlmContextCacheMutationUncertainException : Exception
{
    public LlmContextCacheMutationUncertainException(
        LlmContextCacheMutation operation,
        LlmExplicitCacheReference reference,
        Exception innerException,
        string? requestId = null,
        LlmContextCache? observedUpdate = null,
        LlmContextCacheDeleteResult? observedDelete = null)
        : base("Cache mutation may have committed; reconcile explicitly.", innerException)
    {
        // An uncertain outcome must name its cause, so a null inner exception throws here; in the
        // cancelled variant it is optional.
        ArgumentNullException.ThrowIfNull(innerException);
        CacheMutationEvidence.Validate(operation, reference, observedUpdate, observedDelete);
        Operation = operation; Reference = reference; RequestId = requestId;
        ObservedUpdate = observedUpdate; ObservedDelete = observedDelete;
    }

    public LlmContextCacheMutation Operation { get; }
    public LlmExplicitCacheReference Reference { get; }
    public string? RequestId { get; }
    public LlmContextCache? ObservedUpdate { get; }
    public LlmContextCacheDeleteResult? ObservedDelete { get; }
}

public sealed class LlmContextCacheCreateCancelledException : OperationCanceledException
{
    public LlmContextCacheCreateCancelledException(
        LlmContextCacheCreateCorrelation correlation,
        CancellationToken cancellationToken,
        Exception? innerException = null,
        string? requestId = null,
        LlmContextCache? observedReceipt = null)
        : base("Cache creation may have committed; reconcile explicitly.", innerException, cancellationToken)
    {
        // The correlation takes the place of the reference held by the mutation exceptions and
        // must be non-null. The observed receipt is stored without checks.
        Correlation = correlation ?? throw new ArgumentNullException(nameof(correlation));
        RequestId = requestId;
        ObservedReceipt = observedReceipt;
    }

    public LlmContextCacheCreateCorrelation Correlation { get; }
    public string? RequestId { get; }
    public LlmContextCache? ObservedReceipt { get; }
}

public sealed class LlmContextCacheCreateUncertainException : Exception
{
    public LlmContextCacheCreateUncertainException(
        LlmContextCacheCreateCorrelation correlation,
        Exception innerException,
        string? requestId = null,
        LlmContextCache? observedReceipt = null)
        : base("Cache creation may have committed; reconcile explicitly.", innerException)
    {
        // Both the cause and the correlation are required; a null for either throws
        // ArgumentNullException.
        ArgumentNullException.ThrowIfNull(innerException);
        Correlation = correlation ?? throw new ArgumentNullException(nameof(correlation));
        RequestId = requestId;
        ObservedReceipt = observedReceipt;
    }

    public LlmContextCacheCreateCorrelation Correlation { get; }
    public string? RequestId { get; }
    public LlmContextCache? ObservedReceipt { get; }
}

internal static class CacheMutationEvidence
{
    internal static void Validate(
        LlmContextCacheMutation operation, LlmExplicitCacheReference reference,
        LlmContextCache? update, LlmContextCacheDeleteResult? delete)
    {
        if (!Enum.IsDefined(operation)) throw new ArgumentOutOfRangeException(nameof(operation));
        ArgumentNullException.ThrowIfNull(reference);
        // The kind of evidence must match the operation: UpdateExpiry cannot carry a delete
        // result, and Delete cannot carry an updated cache. Passing neither always clears this
        // check.
        if ((operation == LlmContextCacheMutation.UpdateExpiry && delete is not null) ||
            (operation == LlmContextCacheMutation.Delete && update is not null))
            throw new ArgumentException("Cache mutation evidence does not match the operation.");
        // An observed update must describe the selected cache. Its resource name and model id must
        // equal those of the reference, and no other reference field is compared.
        if (update is not null &&
            (update.Reference.ResourceName != reference.ResourceName ||
             update.Reference.ModelId != reference.ModelId))
            throw new ArgumentException("Cache mutation evidence does not match the selected reference.");
        // When the update's reference yields an expiry, it must equal the update's own ExpiresAt.
        // DateTimeOffset equality compares instants, so 10:00 +00:00 matches 11:00 +01:00, but
        // 10:00 against 10:05 throws. A reference without an expiry skips this check.
        if (update?.Reference.ExpiresAt is { } embedded && embedded != update.ExpiresAt)
            throw new ArgumentException("Cache mutation evidence contains conflicting observed expiry.");
    }
}
