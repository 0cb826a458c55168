/*
 * Hashes the JSON array [broker, accountId] with SHA-256 into lowercase hex, keeping both fields'
 * boundaries unambiguous.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Taldenix.Search.Contracts;

public static class AccountNamespaces
{
    public static string Key(string broker, string accountId)
        => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new[] { broker, accountId })));
}
