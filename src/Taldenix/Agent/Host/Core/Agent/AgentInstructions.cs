namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// What <see cref="AgentInstructionFiles.LoadAsync"/> composed into one system prompt.
/// </summary>
/// <param name="Sections">
/// One section per file, in injection order: `AGENTS.md` beside the settings first, then the
/// discovered folders, each file ahead of its `CLAUDE.md` (which may `@`-import other
/// Markdown files).
/// </param>
/// <param name="Files">
/// Every instruction file that got loaded, in the same order.
/// </param>
/// <param name="ReadablePaths">
/// Every folder or Markdown file the files name, in the order they are named, deduplicated.
/// The read-only exceptions: the agent can read these but never change them.
/// </param>
public sealed record AgentInstructions(
	IReadOnlyList<string> Sections,
	IReadOnlyList<string> Files,
	IReadOnlyList<string> ReadablePaths);

/// <summary>
/// Collects project instructions for the system prompt: the `AGENTS.md` beside the user's own
/// settings, then `AGENTS.md` and `CLAUDE.md` in the project folder and in each extra directory.
///
/// When both the main checkout of a repository and one of its linked Git worktrees are in the
/// set, the main checkout is left out (see <see cref="GitCommonDirectories"/>).
/// </summary>
/// <remarks>
/// All instruction files combined are cut short at <see cref="MaxCharacters"/>.
///
/// An instruction file with no imports and no longer than <see cref="MaxPointerCharacters"/>
/// characters that names existing Markdown files is a pointer: the files it names load in its
/// place. When it names none, the file itself loads.
/// </remarks>
public sealed partial class AgentInstructionFiles
{
	/// <summary>
	/// The instruction file name.
	/// </summary>
	public const string FileName = "AGENTS.md";

	/// <summary>
	/// The Claude Code instruction file name, loaded after <see cref="FileName"/> in each folder.
	/// </summary>
	public const string ClaudeFileName = "CLAUDE.md";

	/// <summary>
	/// Maximum characters loaded across all instruction sections.
	/// </summary>
	public const int MaxCharacters = 131072;

	/// <summary>
	/// The longest instruction file, in characters, that can stand as a pointer to the Markdown
	/// files it names.
	/// </summary>
	public const int MaxPointerCharacters = 512;

	/// <summary>
	/// Deepest chain of imports and pointers that is followed.
	/// </summary>
	internal const int MaxImportDepth = 5;

	private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<AgentInstructionFiles>();

	private readonly Taldenix.Agent.Host.Core.Settings.SettingsLocations locations;
	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> logged;

	public AgentInstructionFiles(Taldenix.Agent.Host.Core.Settings.SettingsLocations locations)
	{
		this.locations = locations;
		logged = new(System.StringComparer.Ordinal);
		// Captured once per instance; the init accessor lets another folder be set in its place.
		TemporaryFolder = System.IO.Path.GetTempPath();
	}

	/// <summary>
	/// The temporary folder, a reserved location that named paths may not reach.
	/// </summary>
	internal string TemporaryFolder
	{
		get;
		init;
	}

	/// <summary>
	/// Joins the instruction sections, followed by the project instructions; returns the project
	/// instructions unchanged when there are no sections.
	/// </summary>
	public async Task<string> ComposeAsync(
		string projectInstructions,
		string workingDirectory,
		IReadOnlyList<string> directories,
		CancellationToken cancellationToken = default)
	{
		var instructions = await LoadAsync(
			workingDirectory,
			directories,
			cancellationToken).ConfigureAwait(false);
		// With no sections the project instructions come back untouched, not trimmed or prefixed.
		if (instructions.Sections.Count == 0)
		{
			return projectInstructions;
		}

		var sections = instructions.Sections.ToList();
		if (!string.IsNullOrWhiteSpace(projectInstructions))
		{
			sections.Add("Project instructions:\n\n" + projectInstructions.Trim());
		}

		return string.Join("\n\n", sections);
	}

	/// <summary>
	/// The folders and Markdown files the project's instruction files point at — the same files
	/// <see cref="LoadAsync"/> reports as readable.
	/// </summary>
	public async Task<IReadOnlyList<string>> ReadablePathsAsync(
		string workingDirectory,
		IReadOnlyList<string> directories,
		CancellationToken cancellationToken = default)
	{
		var instructions = await LoadAsync(
			workingDirectory,
			directories,
			cancellationToken).ConfigureAwait(false);
		return instructions.ReadablePaths;
	}

	/// <summary>
	/// Loads each instruction file as its own section: the user's `AGENTS.md` beside the settings
	/// first, then `AGENTS.md` and `CLAUDE.md` of the working directory and of each provided
	/// directory. Reading is capped at <see cref="MaxCharacters"/> in total, and the paths the
	/// files name are reported too.
	/// </summary>
	public async Task<AgentInstructions> LoadAsync(
		string workingDirectory,
		IReadOnlyList<string> directories,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(directories);

		// The user's file comes first so it is the last to be cut when the total exceeds
		// MaxCharacters.
		var paths = new List<string> { BaseInstructionDocuments.UserInstructionsPath(locations) };
		// Blank folders are dropped and the rest made absolute without a trailing separator before
		// deduplication, so the same folder given twice loads once; the order given is kept.
		foreach (var folder in WithoutCheckedOutElsewhere(
			[.. new[] { workingDirectory }
				.Concat(directories)
				.Where(folder => !string.IsNullOrWhiteSpace(folder))
				.Select(folder => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim())))
				.Distinct(System.StringComparer.Ordinal)]))
		{
			paths.Add(Path.Combine(folder, FileName));
			paths.Add(Path.Combine(folder, ClaudeFileName));
		}

		var state = new Loading();
		var loaded = new List<(string Path, string Text)>();
		foreach (var path in paths)
		{
			var sections = await LoadFileAsync(path, state, 0, cancellationToken).ConfigureAwait(false);
			if (sections != null)
			{
				loaded.AddRange(sections);
			}
		}

		var result = new List<string>();
		var cut = new List<string>();
		var remaining = MaxCharacters;
		foreach (var (path, text) in loaded)
		{
			if (remaining <= 0)
			{
				cut.Add(path);
				continue;
			}

			var section = text;
			if (section.Length > remaining)
			{
				section = section[..remaining] + "\n\n[Cut short: the instruction files exceed the size limit.]";
				cut.Add(path);
			}

			// The budget drops by the full text length, not the cut length, so once a section is
			// cut every later section is reported as cut or left out.
			remaining -= text.Length;
			result.Add("Instructions from " + path + ":\n\n" + section);
		}

		var instructions = new AgentInstructions(result, state.Files, state.Readable);
		LogChanges(workingDirectory, directories, instructions, cut, state.NotImported);
		return instructions;
	}

	/// <summary>
	/// Drops every folder that is the main checkout of a repository when one of its linked
	/// worktrees is in the set as well, so the same instructions are not injected twice.
	/// </summary>
	private static IEnumerable<string> WithoutCheckedOutElsewhere(string[] folders)
	{
		// Only the common Git directories of linked worktrees are gathered; a folder whose common
		// directory cannot be read is simply not matched.
		var worktreeCommons = folders
			.Where(GitCommonDirectories.IsLinkedWorktree)
			.Select(TryGitCommonDirectory)
			.OfType<string>()
			.ToHashSet(System.StringComparer.Ordinal);
		// A folder is dropped only when it is not a linked worktree and shares its common
		// directory with one that is; linked worktrees themselves always stay.
		return folders.Where(folder =>
			!(GitCommonDirectories.IsLinkedWorktree(folder) is false
			&& TryGitCommonDirectory(folder) is { } common
			&& worktreeCommons.Contains(common)));
	}

	internal static string? TryGitCommonDirectory(string folder)
	{
		try
		{
			return GitCommonDirectories.Of(folder);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>
	/// Reads one instruction file and expands its `@`-imports — and the imported files' own
	/// imports, up to <see cref="MaxImportDepth"/> — in place of the import tokens. Each
	/// resulting section keeps the file's own path; a file that cannot be read adds nothing.
	///
	/// Instruction files load once: a file whose resolved path was already read yields no
	/// section.
	///
	/// An instruction file no longer than <see cref="MaxPointerCharacters"/>, with no imports,
	/// that names existing Markdown files is a pointer: those files load in its place.
	/// </summary>
	private async Task<List<(string Path, string Text)>?> LoadFileAsync(
		string path,
		Loading state,
		int depth,
		CancellationToken cancellationToken)
	{
		string real;
		try
		{
			real = Taldenix.Agent.Host.Core.Agent.Tools.ToolPaths.Real(path);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
		{
			return null;
		}

		// A file already read yields an empty list rather than null, so an import of it keeps its
		// token without being logged as not imported.
		if (state.Seen.Contains(real))
		{
			return [];
		}

		string raw;
		try
		{
			raw = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return null;
		}

		// The real path is marked seen only after a successful read, so an unreadable file can be
		// retried through another import and a file cannot import itself in a loop.
		state.Seen.Add(real);
		raw = raw.Trim();
		if (raw.Length == 0)
		{
			return [];
		}

		// Named paths are collected before the pointer check, so a pointer file's targets become
		// readable even though the pointer itself is not injected as a section.
		var named = NamedPaths(raw);
		foreach (var target in named)
		{
			if (state.ReadableSeen.Add(target))
			{
				state.Readable.Add(target);
			}
		}

		var tokens = InstructionImports.Tokens(raw);
		// A file counts as a pointer only with no import tokens, below the depth limit and at most
		// MaxPointerCharacters after trimming; for example a 600-character file that names an
		// existing Markdown file loads as itself.
		var pointers = tokens.Count == 0
			&& depth < MaxImportDepth
			&& raw.Length <= MaxPointerCharacters
			? named
				.Where(target => target.EndsWith(".md", StringComparison.OrdinalIgnoreCase) && File.Exists(target))
				.ToArray()
			: [];
		// When every pointer target was already loaded or empty, the pointer yields no section at
		// all, and it is not added to Files.
		if (pointers.Length > 0)
		{
			var pointed = new List<(string Path, string Text)>();
			foreach (var target in pointers)
			{
				var loaded = await LoadFileAsync(target, state, depth + 1, cancellationToken).ConfigureAwait(false);
				if (loaded != null)
				{
					pointed.AddRange(loaded);
				}
			}

			return pointed;
		}

		// Files records the path as given, not the resolved one, so symbolic links show under the
		// name used to reach them.
		state.Files.Add(path);
		// Imports resolve against the folder of the resolved path, so a symbolic-link instruction
		// file imports relative to its target.
		var folder = Path.GetDirectoryName(real);
		var text = await ExpandImportsAsync(path, folder!, raw, tokens, state, depth, cancellationToken)
			.ConfigureAwait(false);
		return [(path, text)];
	}

	/// <summary>
	/// Replaces each @import token in <paramref name="text"/> with the result of loading the
	/// target. Failures put the token back verbatim so the text stays what the author wrote and
	/// the model can still follow the pointer. Tokens are processed in document order.
	/// </summary>
	private async Task<string> ExpandImportsAsync(
		string file,
		string folder,
		string text,
		IReadOnlyList<ImportToken> tokens,
		Loading state,
		int depth,
		CancellationToken cancellationToken)
	{
		if (tokens.Count == 0)
		{
			return text;
		}

		var expanded = new System.Text.StringBuilder(text.Length);
		var copied = 0;
		foreach (var token in tokens)
		{
			// Text between the previous token and this one is copied unchanged; this relies on
			// tokens arriving in increasing, non-overlapping order.
			expanded.Append(text, copied, token.Start - copied);
			copied = token.Start + token.Length;
			var written = text[token.Start..(token.Start + token.Length)];
			// At the depth limit the token is kept and logged instead of loaded, which bounds
			// recursion to MaxImportDepth levels below the first file.
			if (depth >= MaxImportDepth)
			{
				expanded.Append(written);
				state.NotImported.Add((file, token.Path, "it is more than " + MaxImportDepth + " levels deep"));
				continue;
			}

			string? target;
			try
			{
				target = InstructionImports.ResolvePath(locations, folder, token.Path);
			}
			catch (ArgumentException)
			{
				target = null;
			}

			var loaded = target is null
				? null
				: await LoadFileAsync(target, state, depth + 1, cancellationToken).ConfigureAwait(false);
			if (loaded is null)
			{
				expanded.Append(written);
				state.NotImported.Add((file, token.Path, "the file is missing or unreadable"));
				continue;
			}

			if (loaded.Count == 0)
			{
				// Already loaded, or empty: the token stays as written.
				expanded.Append(written);
				continue;
			}

			// An imported pointer can produce several sections; their texts are joined in place of
			// the single token.
			expanded.Append(string.Join("\n\n", loaded.Select(static entry => entry.Text)));
		}

		expanded.Append(text, copied, text.Length - copied);
		return expanded.ToString();
	}

	/// <summary>
	/// Every absolute or home-relative path the text writes out, in order, each once: trailing
	/// sentence punctuation is trimmed, home references and symbolic links are resolved, and a
	/// path is kept only when it exists and is not a reserved location (see
	/// <see cref="IsExcluded"/>).
	/// </summary>
	internal IReadOnlyList<string> NamedPaths(string text)
	{
		var paths = new List<string>();
		foreach (System.Text.RegularExpressions.Match match in NamedPath().Matches(text))
		{
			// Trailing sentence punctuation is trimmed so a path ending a sentence, as in "see
			// /docs/guide.md.", still matches the file.
			var candidate = match.Value.TrimEnd('.', ',', ':', ';', '!', '?');
			if (candidate.Length == 0)
			{
				continue;
			}

			var absolute = InstructionImports.HomeRelative(locations, candidate);
			if (!Path.IsPathFullyQualified(absolute))
			{
				continue;
			}

			string real;
			try
			{
				real = Taldenix.Agent.Host.Core.Agent.Tools.ToolPaths.Real(absolute);
				// A single-character path such as "/" is left alone so trimming cannot empty it.
				if (real.Length > 1)
				{
					real = Path.TrimEndingDirectorySeparator(real);
				}

				if (File.Exists(real) is false && Directory.Exists(real) is false)
				{
					continue;
				}
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
			{
				continue;
			}

			// Duplicates are checked after resolution, so two spellings of the same file are
			// listed once.
			if (IsExcluded(real) is false && paths.Contains(real, System.StringComparer.Ordinal) is false)
			{
				paths.Add(real);
			}
		}

		return paths;
	}

	/// <summary>
	/// Whether a resolved path is a reserved location: the filesystem root, or a location the
	/// write guard reserves for the user's settings folder, the home folder or the temporary
	/// folder.
	/// </summary>
	internal bool IsExcluded(string path)
	{
		var full = Path.TrimEndingDirectorySeparator(path);
		if (AgentWriteGuard.IsFilesystemRoot(full))
		{
			return true;
		}

		// The settings folder and home folder are reserved, so a path naming either is never made
		// readable.
		var reserved = new[] { locations.UserDirectory, System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) };
		return AgentWriteGuard.ReservedLocation(full, reserved, [TemporaryFolder]) != null;
	}

	private void LogChanges(
		string workingDirectory,
		IReadOnlyList<string> directories,
		AgentInstructions result,
		List<string> cut,
		IReadOnlyList<(string File, string Import, string Reason)> notImported)
	{
		// Logging is keyed by the working directory and the directories as passed, and repeats
		// only when files, readable paths, cuts or failed imports change for that key.
		var key = workingDirectory + "\n" + string.Join("\n", directories);
		var combined = string.Join("\n", result.Files)
			+ "\n--\n" + string.Join("\n", result.ReadablePaths)
			+ "\n--\n" + string.Join("\n", cut)
			+ "\n--\n" + string.Join("\n", notImported.Select(static entry => $"{entry.File}\t{entry.Import}\t{entry.Reason}"));
		// The dictionary grows by one entry per distinct key and is never pruned.
		if (logged.TryGetValue(key, out var previous) && previous == combined)
		{
			return;
		}

		logged[key] = combined;
		Log.Information("Loaded instruction files {InstructionFiles} for {WorkingDirectory}", result.Files, workingDirectory);
		foreach (var readable in result.ReadablePaths)
		{
			Log.Information("Instruction files make {ReadablePath} readable for {WorkingDirectory}", readable, workingDirectory);
		}

		if (cut.Count > 0)
		{
			Log.Warning(
				"Instruction files exceed {MaxCharacters} characters; {CutFiles} were cut short or left out for {WorkingDirectory}",
				MaxCharacters,
				cut,
				workingDirectory);
		}

		foreach (var (file, import, reason) in notImported)
		{
			Log.Warning("Instruction file {InstructionFile} imports {Import}, which was not loaded: {Reason}", file, import, reason);
		}
	}

	/// <summary>
	/// Absolute (`/`) and home-relative (`~/`) paths, each running to the first whitespace,
	/// quote, bracket, pipe or asterisk. A slash right after a word character, slash, colon,
	/// dot, tilde or dash (as in a URL) starts no path.
	/// </summary>
	[System.Text.RegularExpressions.GeneratedRegex(@"(?<![\w/:.~-])(?:~/|/)[^\s`'""<>()\[\]{}|*]*")]
	private static partial System.Text.RegularExpressions.Regex NamedPath();

	/// <summary>
	/// One load: the files already read, the files injected as sections, the `@`-imports that
	/// did not load (file, import, reason) and the paths the files name.
	/// </summary>
	private sealed class Loading
	{
		public HashSet<string> Seen { get; } = new(System.StringComparer.Ordinal);

		public List<string> Files { get; } = [];

		public List<(string File, string Import, string Reason)> NotImported { get; } = [];

		// The folders and files the instruction files name, in the order they are named.
		public List<string> Readable { get; } = [];

		public HashSet<string> ReadableSeen { get; } = new(System.StringComparer.Ordinal);
	}
}
