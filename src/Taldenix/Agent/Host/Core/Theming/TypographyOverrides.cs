using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>
/// The user's typography overrides, stored apart from the theme: an Everywhere size, a default face per role and per-entry choices by section.
/// </summary>
/// <param name="ScalePercent">The Everywhere size as a whole percentage - 100 is unscaled, 80-160 is accepted. Null is unscaled.</param>
/// <param name="Global">The default face per role, above whatever the theme declares.</param>
/// <param name="Sections">Overrides by section and entry key, above the theme's own sections and entries. Section names must pass <see cref="Theme.IsSafeName"/>.</param>
public sealed record TypographyOverrides(
	int? ScalePercent = null,
	TypographyRoles? Global = null,
	IReadOnlyDictionary<string, IReadOnlyDictionary<string, TextEntryChoice>>? Sections = null
) {
	internal const int MinimumScalePercent = 80;
	internal const int MaximumScalePercent = 160;

	/// <summary>Read what is stored for this user - nothing, or only whitespace, is no overrides.</summary>
	internal static TypographyOverrides Read(string? json) =>
		string.IsNullOrWhiteSpace(json)
			? Empty
			: (JsonSerializer.Deserialize<TypographyOverrides>(json, Json) ?? throw new InvalidDataException("Typography overrides cannot be null.")).Validate();

	/// <summary>Validate the overrides and serialise them for storage.</summary>
	internal string Write() =>
		JsonSerializer.Serialize(Validate(), Json);

	/// <summary>The scale as the multiplier the CSS reads it by.</summary>
	internal double Scale =>
		(ScalePercent ?? 100) / 100d;

	/// <summary>Check the document against the rules <see cref="Write"/> applies, returning it with its sections copied into immutable dictionaries.</summary>
	internal TypographyOverrides Validate() {
		// Both bounds are inclusive, so 80 and 160 pass and 79 or 161 throw.
		if (ScalePercent is { } percent && (percent < MinimumScalePercent || percent > MaximumScalePercent)) {
			throw new InvalidDataException(
				$"The Everywhere size must be between {MinimumScalePercent}% and {MaximumScalePercent}%.");
		}

		if (Global is { } global) {
			// Each role is checked only when it has its own stack; a role with none passes.
			foreach (var role in new[] { global.Ui, global.Code, global.Heading }) {
				if (role is { Stack: { } overridden } && !ThemeFonts.SafeStack(overridden)) {
					throw new InvalidDataException("Invalid typography font stack.");
				}
			}
		}

		// Ordinal keys keep section names case-sensitive, matching how they are looked up in
		// Resolve.
		var validated = ImmutableDictionary.CreateBuilder<string, IReadOnlyDictionary<string, TextEntryChoice>>(StringComparer.Ordinal);
		foreach (var (section, entries) in Sections ?? ImmutableDictionary<string, IReadOnlyDictionary<string, TextEntryChoice>>.Empty) {
			if (!Theme.IsSafeName(section) || entries is null) {
				throw new InvalidDataException("Invalid typography section.");
			}
			var kept = ImmutableDictionary.CreateBuilder<string, TextEntryChoice>(StringComparer.Ordinal);
			foreach (var (entry, choice) in entries) {
				// Only keys of known text entries are accepted.
				TextEntries.RequireKnown(entry);
				if (choice is null) {
					throw new InvalidDataException($"Invalid text entry {entry}.");
				}
				if (choice.Stack is { } entryOverride && !ThemeFonts.SafeStack(entryOverride)) {
					throw new InvalidDataException("Invalid typography font stack.");
				}
				if (choice.Size is { } size) {
					TextEntries.RequireSize(size);
				}
				// Add throws on a duplicate key, though a deserialised dictionary already holds
				// one value per key.
				kept.Add(entry, choice);
			}
			validated.Add(section, kept.ToImmutable());
		}
		// The result always has a non-null Sections, empty when none were given, so a Read then
		// Write round trip is stable.
		return this with { Sections = validated.ToImmutable() };
	}

	/// <summary>Every section the theme declares or this user has overridden.</summary>
	internal IEnumerable<string> SectionNames(Theme theme) =>
		(theme.Fonts.Sections?.Keys ?? Array.Empty<string>())
			.Concat(Sections?.Keys ?? Array.Empty<string>())
			.Distinct(StringComparer.Ordinal);

	/// <summary>Resolve one entry through the chain - the user's override, this user's role default, the theme's section role, the theme's entry, the theme's role default - failing where nothing gives the entry a face.</summary>
	internal ResolvedTextEntry Resolve(Theme theme, string? section, TextEntry entry) {
		ArgumentNullException.ThrowIfNull(theme);
		ArgumentNullException.ThrowIfNull(entry);
		// A null section skips the user's per-entry overrides entirely, so only role defaults and
		// theme values apply.
		var local = section is not null ? Sections?.GetValueOrDefault(section)?.GetValueOrDefault(entry.Key) : null;
		var declared = theme.Fonts.Entries?.GetValueOrDefault(entry.Key)
			?? throw new InvalidDataException($"The theme has no text entry {entry.Key}.");
		var everywhere = RoleOf(Global, entry.Role)?.Stack;
		var sectioned = section is not null ? RoleOf(theme.Fonts.Sections?.GetValueOrDefault(section), entry.Role) : null;
		// The first non-null wins in this order; a user's entry stack beats their Everywhere role,
		// which beats anything the theme declares.
		return new ResolvedTextEntry(
			local?.Stack
				?? everywhere
				?? sectioned
				?? declared.Family
				?? RoleOf(theme.Fonts.Defaults, entry.Role)
				?? throw new InvalidDataException($"The theme has no {entry.Role} font."),
			local?.Size ?? declared.Size,
			FromEverywhere: local?.Stack is null && everywhere is not null);
	}

	/// <summary>
	/// Any role other than "ui" or "code" reads as heading, so an unknown role never fails here.
	/// </summary>
	private static TypographyRole? RoleOf(TypographyRoles? roles, string role) => role switch
	{
		"ui" => roles?.Ui,
		"code" => roles?.Code,
		_ => roles?.Heading,
	};

	private static string? RoleOf(ThemeFontRoles? roles, string role) => role switch
	{
		"ui" => roles?.Ui,
		"code" => roles?.Code,
		_ => roles?.Heading,
	};

	/// <summary>Nothing overridden.</summary>
	public static TypographyOverrides Empty { get; } = new();

	/// <summary>
	/// Unknown JSON members fail the read instead of being silently dropped, so a misspelt key
	/// cannot vanish on the next Write.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new()
	{
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
	};
}

/// <summary>A user's face for one role; a null <paramref name="Stack"/> falls back to the theme.</summary>
public sealed record TypographyRole(string? Stack);

/// <summary>The user's Everywhere faces, one per role; a null role is not overridden.</summary>
public sealed record TypographyRoles(TypographyRole? Ui, TypographyRole? Code, TypographyRole? Heading);

/// <summary>A user's choice for one text entry in a section: a face, a size, or both; null keeps the theme's.</summary>
public sealed record TextEntryChoice(string? Stack, double? Size);
