using System;

namespace Taldenix.LocalServices.Contracts;

/// <summary>
/// Carries a sanitized result or diagnostic failure.
/// </summary>
/// <param name="Code">The stable failure code.</param>
/// <param name="CorrelationId">The correlation identifier.</param>
/// <param name="Message">An optional short message without secret material.</param>
public sealed record ServiceError(
    ServiceErrorCode Code,
    Guid CorrelationId,
    string? Message = null);
