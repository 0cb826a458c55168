using System;

namespace Taldenix.OAuthBroker.Client;

/// <summary>A relay frame exceeded the size the relay accepts.</summary>
public sealed class RelayFrameTooLargeException : Exception
{
    /// <summary>Creates the exception with a default message.</summary>
    public RelayFrameTooLargeException()
        : base("The relay frame is larger than the relay accepts.")
    {
    }

    /// <summary>Creates the exception with an explicit non-secret message.</summary>
    public RelayFrameTooLargeException(string message)
        : base(message)
    {
    }

    /// <summary>Creates the exception with a non-secret message and its transport cause.</summary>
    public RelayFrameTooLargeException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
