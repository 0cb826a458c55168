using System.Security.Cryptography;
using Taldenix.Inference.Common;
using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Taldenix.Search.Service.Sources;
using Taldenix.Search.Service.Search;
using Taldenix.Search.Service.Indexing;
using Taldenix.Search.Service.Processing;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>A failure carrying the versioned wire error kind.</summary>
internal sealed class SessionFailure : Exception
{
    /// <summary>Creates a failure.</summary>
    public SessionFailure(SessionErrorKind kind, string message) : base(message)
    {
        // The wire error repeats the exception message so the reply text matches what is thrown.
        Error = new SessionError(kind, message);
    }

    /// <summary>The typed wire error.</summary>
    internal SessionError Error { get; }
}

/// <summary>Creates typed session failures.</summary>
internal static class Fail
{
    /// <summary>Not found at the request's version.</summary>
    internal static SessionFailure NotFound(string message) => new(SessionErrorKind.NotFound, message);

    /// <summary>Stale compare-and-swap.</summary>
    internal static SessionFailure Concurrency(string message) => new(SessionErrorKind.Concurrency, message);

    /// <summary>Semantically invalid request.</summary>
    internal static SessionFailure Invalid(string message) => new(SessionErrorKind.InvalidOperation, message);

    /// <summary>Owner argument conflict.</summary>
    internal static SessionFailure Argument(string message) => new(SessionErrorKind.InvalidArgument, message);

    /// <summary>Integrity failure.</summary>
    internal static SessionFailure Damaged(string message) => new(SessionErrorKind.InvalidData, message);
}
