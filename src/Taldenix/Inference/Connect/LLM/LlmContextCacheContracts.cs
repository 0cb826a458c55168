/*
 * Defines immutable contracts for explicit context caches: a cache description with its reference,
 * times and usage, a list request with a page size and token, a page of results with a
 * continuation token, and a delete result. Constructors and init accessors run the same checks. A
 * value built directly, through a `with` expression or by JSON deserialization therefore keeps a
 * non-null reference, a positive page size and a null-free item list. CacheContractData holds the
 * shared guards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmContextCache
{
    public LlmContextCache(
        LlmExplicitCacheReference Reference,
        string DisplayName,
        DateTimeOffset? CreatedAt,
        DateTimeOffset? UpdatedAt,
        DateTimeOffset ExpiresAt,
        LlmContextCacheUsage Usage)
    {
        this.DisplayName = DisplayName;
        this.CreatedAt = CreatedAt;
        this.UpdatedAt = UpdatedAt;
        this.ExpiresAt = ExpiresAt;
        this.Usage = Usage;
        // Null is rejected here and again in the init accessor, so `with { Reference = null }`
        // throws as well.
        this.Reference = Reference ?? throw new ArgumentNullException(nameof(Reference));
    }

    public string DisplayName { get; init; }

    public DateTimeOffset? CreatedAt { get; init; }

    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>
    /// JsonRequired makes deserialization fail when the property is absent, instead of leaving a
    /// default value.
    /// </summary>
    [JsonRequired]
    public DateTimeOffset ExpiresAt { get; init; }

    public LlmContextCacheUsage Usage { get; init; }

    [JsonRequired]
    public LlmExplicitCacheReference Reference
    {
        get;
        init => field = value ?? throw new ArgumentNullException(nameof(value));
    }

    public void Deconstruct(
        out LlmExplicitCacheReference Reference,
        out string DisplayName,
        out DateTimeOffset? CreatedAt,
        out DateTimeOffset? UpdatedAt,
        out DateTimeOffset ExpiresAt,
        out LlmContextCacheUsage Usage)
    {
        Reference = this.Reference;
        DisplayName = this.DisplayName;
        CreatedAt = this.CreatedAt;
        UpdatedAt = this.UpdatedAt;
        ExpiresAt = this.ExpiresAt;
        Usage = this.Usage;
    }
}

public sealed record LlmContextCacheUsage(
    long? TotalTokens,
    long? TextCharacters,
    long? ImageCount,
    TimeSpan? AudioDuration,
    TimeSpan? VideoDuration);

public sealed record LlmContextCacheList
{
    public LlmContextCacheList(int PageSize, string? PageToken = null)
    {
        this.PageToken = PageToken;
        // Both the constructor and the init accessor go through Positive, so a size of 0 or -5
        // throws ArgumentOutOfRangeException while 1 passes.
        this.PageSize = Positive(PageSize);
    }

    public string? PageToken { get; init; }

    [JsonRequired]
    public int PageSize
    {
        get;
        init => field = Positive(value);
    }

    private static int Positive(int value)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
        return value;
    }

    public void Deconstruct(out int PageSize, out string? PageToken)
    {
        PageSize = this.PageSize;
        PageToken = this.PageToken;
    }
}

public sealed record LlmContextCachePage
{
    public LlmContextCachePage(IReadOnlyList<LlmContextCache> Items, string? NextPageToken)
    {
        this.NextPageToken = NextPageToken;
        // Items are snapshotted, so later changes to the caller's list do not show in the page; an
        // empty list is accepted.
        this.Items = CacheContractData.Copy(Items);
    }

    public string? NextPageToken { get; init; }

    [JsonRequired]
    public IReadOnlyList<LlmContextCache> Items
    {
        get;
        init => field = CacheContractData.Copy(value);
    }

    public void Deconstruct(out IReadOnlyList<LlmContextCache> Items, out string? NextPageToken)
    {
        Items = this.Items;
        NextPageToken = this.NextPageToken;
    }
}

public sealed record LlmContextCacheDeleteResult([property: JsonRequired] bool AlreadyAbsent);

internal static class CacheContractData
{
    internal static string Required(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return value;
    }

    internal static IReadOnlyList<T> Copy<T>(IReadOnlyList<T> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The null scan runs on the snapshot, so the array that was checked is the one returned. A
        // list such as [a, null] throws ArgumentException naming `value`, and a null list throws
        // ArgumentNullException.
        T[] copy = value.ToArray();
        if (copy.Any(item => item is null))
        {
            throw new ArgumentException("Cache collections cannot contain null entries.", nameof(value));
        }
        // AsReadOnly wraps the private copy, so callers cannot write through the returned list.
        return Array.AsReadOnly(copy);
    }
}
