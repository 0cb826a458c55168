using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Taldenix.OAuthBroker.Client;

/// <summary>Generates and checks the browser state and code verifier shared by plugin sign-ins.</summary>
public static class Pkce
{
    /// <summary>Creates a 43-character verifier with 256 bits of operating-system random input.</summary>
    public static string CreateVerifier() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>Creates a browser state value with no encoding padding or base64 delimiters.</summary>
    public static string CreateState() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

    /// <summary>Returns the unpadded base64url S256 challenge for one verifier string.</summary>
    public static string Challenge(string verifier)
    {
        ArgumentException.ThrowIfNullOrEmpty(verifier);
        // Only the ASCII bytes of the verifier are hashed, and the 32-byte digest encodes to 43
        // characters without padding.
        return Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    }

    /// <summary>Checks a received verifier against its challenge without exposing matching time.</summary>
    public static bool Matches(string? verifier, string? challenge)
    {
        // The 128-character cap bounds the hashing work a caller can force before the fixed-time
        // comparison runs.
        if (string.IsNullOrEmpty(verifier) || string.IsNullOrEmpty(challenge) || verifier.Length > 128)
        {
            return false;
        }

        return FixedEquals(Challenge(verifier), challenge);
    }

    /// <summary>Compares two sensitive strings by UTF-8 bytes in constant time for equal-length inputs.</summary>
    public static bool FixedEquals(string? left, string? right)
    {
        // Null never matches, not even null against null, so a missing value can never pass a
        // check.
        if (left is null || right is null)
        {
            return false;
        }

        // Inputs of different byte lengths return false straight away; only equal lengths are
        // compared in fixed time.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left),
            Encoding.UTF8.GetBytes(right));
    }
}
