/*
 * Records an agent conversation with its provider, model, entries, system message, status and
 * scope, and derives two Guid digests when it is constructed. Both digests hash length-prefixed
 * UTF-8 fields with SHA-256 and keep the first 16 bytes. The conversation digest covers the
 * provider, model and scope; the turnpoint digest also covers the entries' prompt texts. The
 * initializers read the positional values, so a `with` expression that changes those values keeps
 * the old digests unless the digests are set again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAgentContext(
  string Provider,
  string Model,
  IReadOnlyList<LlmAgentContextEntry> Items,
  LlmAgentContextEntry? SystemMessage,
  LlmAgentContextStatus Status,
  string? StatusReason = null,
  DateTimeOffset? LastUpdated = null,
  ConnectContinuationScopeIdentity? ScopeIdentity = null
)
{
  public Guid ConversationDigest { get; init; } =
    DeriveConversationDigest(Provider, Model, ScopeIdentity);

  public Guid TurnpointDigest { get; init; } =
    DeriveTurnpointDigest(Provider, Model, Items, ScopeIdentity);

  public IReadOnlyDictionary<string, string> ProviderReferences { get; init; }
    = ImmutableDictionary<string, string>.Empty;

  private static Guid DeriveConversationDigest(
    string provider,
    string model,
    ConnectContinuationScopeIdentity? scope
  )
  {
    using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
      System.Security.Cryptography.HashAlgorithmName.SHA256
    );
    // Hashing the property name first keeps this digest apart from the turnpoint digest even when
    // every other field matches.
    AppendText(hash, nameof(ConversationDigest));
    AppendText(hash, provider);
    AppendText(hash, model);

    // A null scope hashes three empty fields. It therefore gives the same digest as a scope whose
    // working directory and both JSON values are empty or null.
    if (scope is null)
    {
      AppendText(hash, string.Empty);
      AppendText(hash, string.Empty);
      AppendText(hash, string.Empty);
    }
    else
    {
      AppendText(hash, scope.WorkingDirectory);
      AppendText(hash, scope.AdditionalDirectoriesCanonicalJson ?? string.Empty);
      AppendText(hash, scope.McpConfigurationCanonicalJson ?? string.Empty);
    }

    byte[] digest = new byte[System.Security.Cryptography.SHA256.HashSizeInBytes];
    hash.GetCurrentHash(digest);

    // A Guid holds only the first 16 of the 32 hash bytes; the remaining bytes are dropped.
    return new Guid(digest.AsSpan(0, 16));
  }

  private static Guid DeriveTurnpointDigest(
    string provider,
    string model,
    IReadOnlyList<LlmAgentContextEntry> items,
    ConnectContinuationScopeIdentity? scope
  )
  {
    using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
      System.Security.Cryptography.HashAlgorithmName.SHA256
    );
    AppendText(hash, nameof(TurnpointDigest));
    AppendText(hash, provider);
    AppendText(hash, model);

    if (scope is null)
    {
      AppendText(hash, string.Empty);
      AppendText(hash, string.Empty);
      AppendText(hash, string.Empty);
    }
    else
    {
      AppendText(hash, scope.WorkingDirectory);
      AppendText(hash, scope.AdditionalDirectoriesCanonicalJson ?? string.Empty);
      AppendText(hash, scope.McpConfigurationCanonicalJson ?? string.Empty);
    }

    // Null prompt text counts as empty, and the texts are joined with newlines into one field; for
    // example, items "a" and "b" hash the text "a\nb".
    AppendText(hash, string.Join("\n", items.Select(item => item.PromptText ?? string.Empty)));

    byte[] digest = new byte[System.Security.Cryptography.SHA256.HashSizeInBytes];
    hash.GetCurrentHash(digest);

    return new Guid(digest.AsSpan(0, 16));
  }

  /// <summary>
  /// Each value is preceded by its UTF-8 byte length, written into 8 bytes by WriteLittleEndian64.
  /// This keeps field boundaries distinct, so "ab","c" and "a","bc" feed different bytes into the
  /// hash.
  /// </summary>
  private static void AppendText(System.Security.Cryptography.IncrementalHash hash, string value)
  {
    byte[] text = Encoding.UTF8.GetBytes(value);
    Span<byte> byteCount = stackalloc byte[8];
    Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityPackageDigests.WriteLittleEndian64(byteCount, (ulong) text.Length);
    hash.AppendData(byteCount);
    hash.AppendData(text);
  }
}
