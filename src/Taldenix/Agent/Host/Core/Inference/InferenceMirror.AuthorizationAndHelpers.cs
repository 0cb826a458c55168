/*
 * Converts inference values between the library's types and the SDK's types in both directions,
 * copying plain records field by field and bridging the authorization interface with small adapter
 * classes. The adapters keep the object they wrap, so converting back unwraps it instead of
 * nesting a second adapter. Generic helpers map optional values, lists, sets and dictionaries, and
 * pass null through unchanged. A library value with no named SDK type is carried as the SDK's
 * unrecognized wrapper: its JSON and discriminator are captured and later deserialized back into
 * the library type. SDK values with leftover extension data are rejected rather than silently
 * trimmed.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using LibraryInference = Taldenix.Inference.Connect.LLM;
using LibraryShared = Taldenix.Inference.Common;
using SdkInference = Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Inference;

internal static partial class InferenceMirror
{
    /// <summary>Library to SDK direction for the service tier; a missing tier stays missing.</summary>
    internal static SdkInference.LlmServiceTier? ToSdk(LibraryInference.LlmServiceTier? value) =>
        value is null ? null : ToSdk(value.Value);

    /// <summary>SDK to library direction for the service tier; a missing tier stays missing.</summary>
    internal static LibraryInference.LlmServiceTier? ToLibrary(SdkInference.LlmServiceTier? value) =>
        value is null ? null : ToLibrary(value.Value);

    /// <summary>
    /// Copies all seven usage-metric properties one-for-one; the SDK side has no stricter check in
    /// this direction.
    /// </summary>
    internal static SdkInference.LlmUsageMetric ToSdk(LibraryInference.LlmUsageMetric value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkInference.LlmUsageMetric
            {
                Id = value.Id,
                DisplayName = value.DisplayName,
                Value = value.Value,
                Unit = value.Unit,
                PeriodStart = value.PeriodStart,
                PeriodDuration = value.PeriodDuration,
                IsApproximate = value.IsApproximate
            };
    }

    internal static LibraryInference.LlmUsageMetric ToLibrary(SdkInference.LlmUsageMetric value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Checked before building anything, so JSON members the SDK captured but the library type
        // cannot hold raise a contract exception instead of being dropped.
        RejectUnmapped(value.ExtensionData, nameof(SdkInference.LlmUsageMetric));
        return new LibraryInference.LlmUsageMetric
            {
                Id = value.Id,
                DisplayName = value.DisplayName,
                Value = value.Value,
                Unit = value.Unit,
                PeriodStart = value.PeriodStart,
                PeriodDuration = value.PeriodDuration,
                IsApproximate = value.IsApproximate
            };
    }

    /// <summary>Bridges the library's authorization seam to the SDK's, unwrapping a seam
    /// that was bridged the other way before.</summary>
    internal static SdkInference.IProviderAuthorization ToSdk(LibraryShared.IProviderAuthorization value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Unwrapping makes round trips return the original object: an SDK seam A turned into
        // LibraryFromSdk(A) by ToLibrary comes back from here as A itself.
        return value is LibraryFromSdk wrappedValue ? wrappedValue.Inner : new SdkFromLibrary(value);
    }

    /// <summary>Bridges a caller's SDK authorization seam to the library's, unwrapping a seam
    /// that was bridged the other way before.</summary>
    internal static LibraryShared.IProviderAuthorization ToLibrary(SdkInference.IProviderAuthorization value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Same unwrapping as the opposite direction, so a library seam that already passed through
        // ToSdk is handed back unchanged.
        return value is SdkFromLibrary wrappedValue ? wrappedValue.Inner : new LibraryFromSdk(value);
    }

    /// <summary>The SDK's canonical inference JSON options.</summary>
    internal static JsonSerializerOptions Options => SdkInference.InferenceJson.Options;

    [return: NotNullIfNotNull(nameof(value))]
    internal static TOut? Optional<TIn, TOut>(TIn? value, Func<TIn, TOut> map) where TIn : class where TOut : class =>
        value is null ? null : map(value);

    /// <summary>
    /// Builds a new list eagerly through the collection expression, so the mapping delegate runs
    /// once per element right here.
    /// </summary>
    [return: NotNullIfNotNull(nameof(source))]
    private static IReadOnlyList<TOut>? List<TIn, TOut>(IReadOnlyList<TIn>? source, Func<TIn, TOut> map) =>
        source is null ? null : [.. source.Select(map)];

    /// <summary>
    /// Duplicates collapse after mapping: two inputs that map to equal outputs give a set with one
    /// element.
    /// </summary>
    [return: NotNullIfNotNull(nameof(source))]
    private static System.Collections.Frozen.FrozenSet<TOut>? Set<TIn, TOut>(
        IReadOnlySet<TIn>? source,
        Func<TIn, TOut> map) =>
        source is null ? null : source.Select(map).ToFrozenSet();

    private static void RejectUnmapped(IReadOnlyDictionary<string, JsonElement>? extensionData, string typeName)
    {
        // Only the first key the dictionary enumerates is named in the exception, even when
        // several are present.
        if (extensionData is { Count: > 0 } nonEmpty)
            throw new SdkInference.InferenceContractException(typeName, nonEmpty.Keys.First());
    }

    /// <summary>Kebab-case wire name for an enum member.</summary>
    private static string UnknownWire<TEnum>(TEnum value) where TEnum : struct, Enum =>
        JsonNamingPolicy.KebabCaseLower.ConvertName(value.ToString());

    /// <summary>
    /// The other direction: a library value with no named SDK counterpart travels as the SDK's
    /// unrecognized wrapper, holding its discriminator and its JSON as its polymorphic base writes it.
    /// </summary>
    private static TSdk ToSdkUnrecognized<TSdk>(object value)
        where TSdk : SdkInference.IUnrecognizedJson<TSdk>
    {
        // Falls back to the runtime type when no base type in the chain declares a polymorphism
        // attribute itself; inherited attributes are not counted.
        var contract = value.GetType();
        for (var type = contract.BaseType; type is not null && type != typeof(object); type = type.BaseType)
        {
            // Serializing through the polymorphic base lets System.Text.Json write the
            // discriminator that the base's derived-type registrations define.
            if (type.IsDefined(typeof(System.Text.Json.Serialization.JsonPolymorphicAttribute), false)
                || type.IsDefined(typeof(System.Text.Json.Serialization.JsonDerivedTypeAttribute), false))
            {
                contract = type;
                break;
            }
        }

        var content = JsonSerializer.SerializeToElement(value, contract, Options);
        // Uses a string "type" property of a JSON object as the discriminator; anything else, such
        // as a non-object or a numeric "type", falls back to the runtime type name.
        var discriminator = content.ValueKind == JsonValueKind.Object && content.TryGetProperty("type", out var typeProperty)
            && typeProperty.ValueKind == JsonValueKind.String ? typeProperty.GetString()! : value.GetType().Name;
        return TSdk.Create(discriminator, content);
    }

    /// <summary>
    /// The type argument is used only in error reports; deserialization relies on the content
    /// alone, with the SDK's options.
    /// </summary>
    private static TLibrary ToLibraryUnrecognized<TLibrary>(
        string type,
        JsonElement content,
        string typeName)
        where TLibrary : class
    {
        try
        {
            // A JSON null in content deserializes to null and is reported as a contract failure
            // for the given type.
            return JsonSerializer.Deserialize<TLibrary>(content, Options)
                   ?? throw new SdkInference.InferenceContractException(typeName, type);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // Only JSON and not-supported failures are wrapped, keeping the cause as inner
            // exception; other exceptions propagate unchanged.
            throw new SdkInference.InferenceContractException(typeName, type, exception);
        }
    }

    /// <summary>
    /// ToDictionary throws if two source keys map to the same output key, so the key delegate must
    /// keep distinct keys distinct.
    /// </summary>
    [return: NotNullIfNotNull(nameof(source))]
    private static Dictionary<TKeyOut, TValueOut>? MapEntries<
        TKeyIn,
        TValueIn,
        TKeyOut,
        TValueOut>(
        IReadOnlyDictionary<TKeyIn, TValueIn>? source,
        Func<TKeyIn, TKeyOut> key,
        Func<TValueIn, TValueOut> value) =>
        source is null
            ? null
            : source.ToDictionary(entry => key(entry.Key), entry => value(entry.Value));

    private sealed class LibraryFromSdk(SdkInference.IProviderAuthorization inner) : LibraryShared.IProviderAuthorization
    {
        /// <summary>
        /// Exposed so ToSdk can recognise this adapter and return the wrapped SDK seam.
        /// </summary>
        public SdkInference.IProviderAuthorization Inner { get; } = inner;

        /// <summary>Awaits the caller's <c>ValueTask</c> and re-exposes the SDK's header
        /// under the library's header type.</summary>
        public async ValueTask<LibraryShared.ProviderAuthorizationHeader> GetAsync(
            CancellationToken cancellationToken = default)
        {
            // A null header from the caller's seam becomes an InvalidOperationException, so the
            // library never receives a missing header.
            var header = await Inner.GetAsync(cancellationToken).ConfigureAwait(false)
                         ?? throw new InvalidOperationException("The provider authorization returned no header.");
            return new LibraryShared.ProviderAuthorizationHeader(header.Scheme, header.Value);
        }

        /// <summary>
        /// Fixed text keeps logs and debugger views from printing the wrapped seam or anything it
        /// holds.
        /// </summary>
        public override string ToString() => "IProviderAuthorization { Redacted }";
    }

    private sealed class SdkFromLibrary(LibraryShared.IProviderAuthorization inner) : SdkInference.IProviderAuthorization
    {
        public LibraryShared.IProviderAuthorization Inner { get; } = inner;

        /// <summary>The symmetric bridge: re-exposes the library's header under the SDK's
        /// header type.</summary>
        public async ValueTask<SdkInference.ProviderAuthorizationHeader> GetAsync(
            CancellationToken cancellationToken = default)
        {
            // Mirrors LibraryFromSdk: a null header from the library seam is turned into an
            // InvalidOperationException.
            var header = await Inner.GetAsync(cancellationToken).ConfigureAwait(false)
                         ?? throw new InvalidOperationException("The provider authorization returned no header.");
            return new SdkInference.ProviderAuthorizationHeader(header.Scheme, header.Value);
        }

        public override string ToString() => "IProviderAuthorization { Redacted }";
    }
}
