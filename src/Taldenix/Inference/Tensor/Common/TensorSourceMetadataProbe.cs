/*
 * Defines records for byte-range metadata reads and their results, and a credential that holds an
 * HTTP authorization scheme and parameter. Credentials come only from the Bearer and Basic
 * factories, which check their input before any instance exists.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using TensorSharp;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// Kind defaults to HeaderRange when only an offset and length are given.
/// </summary>
public sealed record TensorMetadataRead(long Offset, int Length, TensorMetadataReadKind Kind = TensorMetadataReadKind.HeaderRange);

public sealed record TensorMetadataContent(ReadOnlyMemory<byte> Bytes, long Offset, long TotalLength);

public sealed class TensorSourceCredential
{
    private TensorSourceCredential(string scheme, string parameter)
    {
        Scheme = scheme;
        Parameter = parameter;
    }

    internal string Scheme { get; }
    internal string Parameter { get; }

    public static TensorSourceCredential Bearer(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // Whitespace or control characters would break the "Bearer <token>" header value.
        if (token.Any(char.IsWhiteSpace) || token.Any(char.IsControl))
        {
            throw new ArgumentException("Invalid bearer credential.", nameof(token));
        }
        return new TensorSourceCredential("Bearer", token);
    }

    public static TensorSourceCredential Basic(string username, string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(username);
        ArgumentNullException.ThrowIfNull(password);
        // A colon would be taken as the user/password separator once decoded.
        if (username.Contains(':', StringComparison.Ordinal) || username.Any(char.IsControl))
        {
            throw new ArgumentException("Invalid Basic username.", nameof(username));
        }
        if (password.Any(char.IsControl))
        {
            throw new ArgumentException("Invalid Basic password.", nameof(password));
        }
        // For example, user "a" and password "b" encode "a:b" as "YTpi".
        return new TensorSourceCredential("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
    }

    /// <summary>
    /// Keeps the secret out of logs and debugger text.
    /// </summary>
    public override string ToString() => "[protected source credential]";
}
