/*
 * Looks up the key that ViewerPreferences.TypeKey gives for a path in a fixed table of Markdown
 * and PDF extensions compared ordinally; Of returns null for anything else, and callers treat that
 * as having no preview.
 */
using System.Collections.Frozen;
using System.Collections.Generic;

namespace Taldenix.Agent.Plugins.FileViewer;

/// <summary>Maps file extensions to the preview they support.</summary>
public static class PreviewKinds {
	static readonly FrozenDictionary<string, PreviewKind> Kinds =
		new Dictionary<string, PreviewKind> {
			[".md"] = PreviewKind.Markdown,
			[".markdown"] = PreviewKind.Markdown,
			[".pdf"] = PreviewKind.Pdf
		}.ToFrozenDictionary(StringComparer.Ordinal);

	public static IEnumerable<string> Extensions => Kinds.Keys;

	public static PreviewKind? Of(string path) => Kinds.TryGetValue(ViewerPreferences.TypeKey(path), out PreviewKind kind) ? kind : null;
}
