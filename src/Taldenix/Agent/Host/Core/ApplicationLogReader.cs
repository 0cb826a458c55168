/*
 * Pages through the host's line-per-event JSON log files in one directory and returns events that
 * match a query within a byte budget, plus a continuation cursor. ReadAsync lists and orders the
 * files, resumes from a cursor if one is given, and hands each file in turn to a Page. The Page
 * streams lines, parses each with RawEvent.TryParse, filters it and stops at the first event whose
 * serialized size would overflow the budget. The cursor holds the file name, a hash of that file's
 * first line, the byte offset to resume at and a hash of the query. This lets a later call detect
 * a removed, replaced or truncated file, or a different query. Separately, the oldest and newest
 * event times are found by scanning the files from the front and from the back.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Host.Core;

/// <summary>Reads the host's bounded current-run operational-log history.</summary>
internal sealed partial class ApplicationLogReader
{
	/// <summary>
	/// At most this many leading bytes are hashed to fingerprint a file, so a file replaced under
	/// the same name gets a different identity.
	/// </summary>
	private const int IdentityBytes = 4096;
	/// <summary>
	/// Initial read and tail-window size; LinesAsync grows its buffer beyond this when a single
	/// line is longer.
	/// </summary>
	private const int BlockBytes = 64 * 1024;
	/// <summary>
	/// One options instance serves both Encode and Parse, so the property names written and read
	/// always agree.
	/// </summary>
	private static readonly JsonSerializerOptions CursorJson = new();

	private readonly string directory;

	/// <summary>Creates a reader for the fixed host log directory.</summary>
	public ApplicationLogReader(string directory)
	{
		this.directory = directory;
	}

	/// <summary>
	/// Maps Serilog levels onto LogLevel one to one; LevelNamed depends on it, and Page.Write maps
	/// the same six levels back to lower-case names.
	/// </summary>
	internal static LogLevel LevelOf(Serilog.Events.LogEventLevel level) => level switch
	{
		Serilog.Events.LogEventLevel.Verbose => LogLevel.Trace,
		Serilog.Events.LogEventLevel.Debug => LogLevel.Debug,
		Serilog.Events.LogEventLevel.Information => LogLevel.Information,
		Serilog.Events.LogEventLevel.Warning => LogLevel.Warning,
		Serilog.Events.LogEventLevel.Error => LogLevel.Error,
		Serilog.Events.LogEventLevel.Fatal => LogLevel.Critical,
		_ => throw new ArgumentOutOfRangeException(nameof(level))
	};

	internal async Task<LogDiagnosticPage> ReadAsync(
		ConversationOwner caller,
		LogDiagnosticQuery query,
		Guid currentRunId,
		LogLevel levelFloor,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(caller);
		ArgumentNullException.ThrowIfNull(query);
		// MinimumLevel must lie in Trace..Critical, so LogLevel.None is rejected.
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(query.MaxBytes, nameof(query));
		if (query.MinimumLevel is < LogLevel.Trace or > LogLevel.Critical)
		{
			throw new ArgumentOutOfRangeException(nameof(query), "The minimum level must be Trace to Critical.");
		}

		// Without an explicit run id the query targets the current run, and that id goes into both
		// the query hash and the run filter.
		var runId = query.ApplicationRunId ?? currentRunId;
		var queryHash = QueryHash(query, runId);
		var files = ListFiles();
		int first = 0;
		long offset = 0;
		var gap = false;
		// With no cursor the scan starts at byte 0 of the first file with no gap; each branch
		// below decides the starting file, the offset and whether a gap is reported.
		if (query.Cursor is { } raw)
		{
			var cursor = LogCursor.Parse(raw);
			// Neither MaxBytes nor the cursor itself is in the hash, so page size may change
			// between calls but any filter change makes the cursor invalid.
			if (cursor.RunId != runId || cursor.QueryHash != queryHash)
			{
				throw InvalidCursor();
			}

			first = files.FindIndex(file => file.Name == cursor.File);
			if (first < 0)
			{
				// The cursor's file is gone; its name is still parsed so that scanning can resume
				// at the first remaining file that sorts after it, and the gap flag marks the lost
				// tail.
				var removed = (LogFile.Named(directory, cursor.File) ?? throw InvalidCursor());
				gap = true;
				first = files.FindIndex(file => file.CompareTo(removed) > 0);
				if (first < 0)
				{
					// Every remaining file sorts before the removed one, so the page is empty and
					// no next cursor is produced.
					first = files.Count;
				}
			}
			else if (await IdentityAsync(files[first].Path, cancellationToken).ConfigureAwait(false) != cursor.Identity
				|| new FileInfo(files[first].Path).Length < cursor.Offset)
			{
				// Same name but a different first-line hash, or a file now shorter than the saved
				// offset, means it was replaced or truncated; the file is rescanned from byte 0
				// and a gap is reported.
				gap = true;
			}
			else
			{
				offset = cursor.Offset;
			}
		}

		var page = new Page(query, runId, caller);
		string? next = null;
		// Only the first file resumes at the cursor offset; later files start at 0, and the loop
		// ends as soon as a Page reports an offset it could not fit.
		for (var index = first; index < files.Count && next is null; index++)
		{
			var cursorOffset = await page.ScanAsync(files[index], index == first ? offset : 0, cancellationToken).ConfigureAwait(false);
			if (cursorOffset is { } value)
			{
				// The identity is recomputed here, so the next call compares it with the file's
				// state as seen on this page.
				next = new LogCursor(runId, files[index].Name, await IdentityAsync(files[index].Path, cancellationToken).ConfigureAwait(false), value, queryHash).Encode();
			}
		}

		// These bounds come from the first and last parsable lines in the listed files, regardless
		// of run id or any query filter.
		DateTimeOffset? oldest = null, newest = null;
		foreach (var file in files)
		{
			oldest = await FirstEventTimeAsync(file.Path, cancellationToken).ConfigureAwait(false);
			if (oldest is not null)
			{
				break;
			}
		}

		for (var index = files.Count - 1; index >= 0; index--)
		{
			newest = await LastEventTimeAsync(files[index].Path, cancellationToken).ConfigureAwait(false);
			if (newest is not null)
			{
				break;
			}
		}

		// The second argument is true when any plugin, generation or workspace filter was
		// supplied.
		var coverage = new LogFilterCoverage(levelFloor, query.PluginId is not null || query.GenerationId is not null || query.Workspace is not null);
		return new LogDiagnosticPage(page.Events, oldest, newest, gap, coverage, page.Skipped, next);
	}

	private static ArgumentException InvalidCursor() => new("The cursor is malformed or belongs to another query.", "query");

	private List<LogFile> ListFiles()
	{
		if (!Directory.Exists(directory))
		{
			return [];
		}

		// Names that match the glob but fail LogFile's stricter pattern become null and are
		// dropped by OfType.
		var files = Directory.EnumerateFiles(directory, "agent-ds-*.log")
			.Select(path => LogFile.Named(directory, Path.GetFileName(path)))
			.OfType<LogFile>().ToList();
		files.Sort();
		return files;
	}

	private static string QueryHash(LogDiagnosticQuery query, Guid runId)
	{
		// Fields go in a fixed array order, and the level is cast to int, so the same query values
		// always produce the same bytes and hash.
		var identity = JsonSerializer.SerializeToUtf8Bytes(new object?[]
		{
			runId, query.PluginId, query.GenerationId, query.Workspace, (int)query.MinimumLevel, query.From, query.To, query.Text
		});
		// Only the first 16 bytes of the SHA-256 digest are kept, which gives 32 lowercase hex
		// characters.
		return Convert.ToHexStringLower(SHA256.HashData(identity).AsSpan(0, 16));
	}

	/// <summary>
	/// Sharing ReadWrite and Delete lets reads proceed while the logger appends to or rotates the
	/// file; BufferSize 0 avoids a second buffer, because callers pass their own.
	/// </summary>
	private static FileStream Open(string path) => new(path, new FileStreamOptions
	{
		Mode = FileMode.Open, Access = FileAccess.Read,
		Share = FileShare.ReadWrite | FileShare.Delete, Options = FileOptions.Asynchronous | FileOptions.SequentialScan, BufferSize = 0
	});

	private static async Task<string> IdentityAsync(string path, CancellationToken cancellationToken)
	{
		await using var stream = Open(path);
		// A file shorter than IdentityBytes is read whole, and an empty file yields an empty head.
		var head = new byte[(int)Math.Min(stream.Length, IdentityBytes)];
		await stream.ReadExactlyAsync(head, cancellationToken).ConfigureAwait(false);
		var newline = Array.IndexOf(head, (byte)'\n');
		// Only the bytes before the first newline are hashed, or the whole head if no newline
		// appears within it, so later appends do not change the identity.
		return Convert.ToHexStringLower(SHA256.HashData(head.AsSpan(0, newline >= 0 ? newline : head.Length)).AsSpan(0, 16));
	}

	/// <summary>
	/// Yields each newline-terminated line with the byte offset where it starts, with a trailing
	/// carriage return removed. A final line without a newline is never yielded, so a record still
	/// being written is left for a later read. Each yielded memory points into a pooled buffer that
	/// is reused, so the caller must consume it before advancing.
	/// </summary>
	private static async IAsyncEnumerable<(long Offset, ReadOnlyMemory<byte> Line)> LinesAsync(
		string path,
		long from,
		[EnumeratorCancellation] CancellationToken cancellationToken)
	{
		await using var stream = Open(path);
		stream.Position = from;
		var buffer = ArrayPool<byte>.Shared.Rent(BlockBytes);
		try
		{
			long at = from;
			int start = 0, length = 0;
			while (true)
			{
				var newline = buffer.AsSpan(start, length - start).IndexOf((byte)'\n');
				if (newline >= 0)
				{
					// For "ab\r\n" the newline sits at index 3, so end is 2 and the line is "ab";
					// the offset still advances by 4.
					var end = newline > 0 && buffer[start + newline - 1] == '\r' ? newline - 1 : newline;
					yield return (at, buffer.AsMemory(start, end));
					start += newline + 1;
					at += newline + 1;
					continue;
				}

				// Shifts the unconsumed partial line to the front so the next read can append
				// after it.
				if (start > 0)
				{
					Buffer.BlockCopy(buffer, start, buffer, 0, length - start);
					length -= start;
					start = 0;
				}

				// A full buffer with no newline holds one line longer than the buffer, so it is
				// copied into a pooled array twice the size.
				if (length == buffer.Length)
				{
					var larger = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
					Buffer.BlockCopy(buffer, 0, larger, 0, length);
					ArrayPool<byte>.Shared.Return(buffer);
					buffer = larger;
				}

				var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
				if (read == 0)
				{
					break;
				}

				length += read;
			}
		}
		finally
		{
			// This returns whichever buffer is current, which after a growth step is the larger
			// one; the smaller one was already returned.
			ArrayPool<byte>.Shared.Return(buffer);
		}
	}

	/// <summary>
	/// Counts newlines in the first `before` bytes, so line numbers in skip reports stay absolute
	/// when a scan resumes mid-file.
	/// </summary>
	private static async Task<long> CountLinesAsync(string path, long before, CancellationToken cancellationToken)
	{
		if (before == 0)
		{
			return 0;
		}

		await using var stream = Open(path);
		var buffer = ArrayPool<byte>.Shared.Rent(BlockBytes);
		try
		{
			long lines = 0;
			for (var remaining = before; remaining > 0;)
			{
				var count = await stream
					.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), cancellationToken)
					.ConfigureAwait(false);
				if (count == 0)
				{
					break;
				}

				lines += buffer.AsSpan(0, count).Count((byte)'\n');
				remaining -= count;
			}

			return lines;
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(buffer);
		}
	}

	private static async Task<DateTimeOffset?> FirstEventTimeAsync(string path, CancellationToken cancellationToken)
	{
		await foreach (var row in LinesAsync(path, 0, cancellationToken).ConfigureAwait(false))
		{
			if (RawEvent.TryParse(row.Line.Span, out var found))
			{
				return found.Time;
			}
		}

		return null;
	}

	/// <summary>Walks complete records backward until a valid event has appeared.</summary>
	private static async Task<DateTimeOffset?> LastEventTimeAsync(string path, CancellationToken cancellationToken)
	{
		await using var stream = Open(path);
		var length = stream.Length;
		var size = Math.Min(length, (long)BlockBytes);
		while (size > 0)
		{
			var bytes = new byte[size];
			stream.Position = length - size;
			await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
			if (LastEventTime(bytes, size == length) is { } time)
			{
				return time;
			}

			if (size == length)
			{
				break;
			}

			// Each failed pass re-reads a window twice as large, ending with the whole file.
			size = Math.Min(length, size * 2);
		}

		return null;
	}

	/// <summary>
	/// Scans complete lines from the end of the window. When the window does not start at byte 0,
	/// everything up to the first newline is a partial line and is ignored. Text after the last
	/// newline is also ignored. For "a\nb\n" read from the file start, "b" is tried first, then
	/// "a".
	/// </summary>
	private static DateTimeOffset? LastEventTime(ReadOnlySpan<byte> bytes, bool startsAtLine)
	{
		var minimumBreak = startsAtLine ? 0 : bytes.IndexOf((byte)'\n') + 1;
		var next = bytes.LastIndexOf((byte)'\n');
		while (next >= minimumBreak)
		{
			// previous is the start of the line ending at next; if that start falls inside the
			// ignored leading fragment, no complete line is left.
			var previous = bytes[..next].LastIndexOf((byte)'\n') + 1;
			if (previous < minimumBreak)
			{
				break;
			}

			var span = bytes[previous..next];
			var line = span is [.., (byte)'\r'] ? span[..^1] : span;
			if (RawEvent.TryParse(line, out var found))
			{
				return found.Time;
			}

			next = previous - 1;
		}

		return null;
	}

	private sealed partial record LogFile(string Name, string Path, string Date, int Sequence) : IComparable<LogFile>
	{
		/// <summary>
		/// The date part is exactly eight digits and the sequence is optional; a name without a
		/// sequence gets 0 and sorts before _1 in the same date group.
		/// </summary>
		[GeneratedRegex(@"^agent-ds-(?<date>[0-9]{8})(?:_(?<sequence>[0-9]{1,9}))?\.log$", RegexOptions.CultureInvariant)]
		private static partial Regex Pattern();

		internal static LogFile? Named(string directory, string name)
		{
			var match = Pattern().Match(name);
			return match is not { Success: true }
				? null
				: new LogFile(
					name,
					System.IO.Path.Combine(directory, name),
					match.Groups["date"].Value,
					match.Groups["sequence"].Success
						? int.Parse(match.Groups["sequence"].Value, CultureInfo.InvariantCulture)
						: 0);
		}

		/// <summary>
		/// Date groups compare ordinally and sequences numerically, so _10 sorts after _9, unlike a
		/// plain string sort.
		/// </summary>
		public int CompareTo(LogFile? other) => other is null
			? 1
			: string.CompareOrdinal(Date, other.Date) is 0 ? Sequence.CompareTo(other.Sequence) : string.CompareOrdinal(Date, other.Date);
	}

	private sealed record LogCursor(Guid RunId, string File, string Identity, long Offset, string QueryHash)
	{
		internal string Encode() => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(this, CursorJson));

		internal static LogCursor Parse(string text)
		{
			try
			{
				var value = JsonSerializer.Deserialize<LogCursor>(Base64Url.DecodeFromChars(text.AsSpan()), CursorJson);
				// RunId is not checked here; ReadAsync compares it and the query hash with the
				// current request.
				if (value is { File.Length: > 0, Identity.Length: > 0, Offset: >= 0, QueryHash.Length: > 0 })
				{
					return value;
				}
			}
			catch (Exception error) when (error is FormatException or JsonException)
			{
			}

			throw InvalidCursor();
		}
	}

	/// <summary>Accumulates an exact byte budget while results are still streaming.</summary>
	private sealed class Page(LogDiagnosticQuery query, Guid runId, ConversationOwner caller)
	{
		/// <summary>
		/// A reusable scratch buffer in which each candidate event is serialized only to measure
		/// its size.
		/// </summary>
		private readonly ArrayBufferWriter<byte> json = new(1024);
		/// <summary>
		/// Starts at 2 to count the enclosing array brackets of the serialized page.
		/// </summary>
		private long used = 2;

		internal List<LogEvent> Events { get; } = [];

		internal List<string> Skipped { get; } = [];

		/// <summary>
		/// Returns the start offset of the first matching event that did not fit, so the next page
		/// rereads that line. Returns null when the file was read to the end.
		/// </summary>
		internal async Task<long?> ScanAsync(LogFile file, long from, CancellationToken cancellationToken)
		{
			var line = await CountLinesAsync(file.Path, from, cancellationToken).ConfigureAwait(false);
			long skippedFrom = 0, skippedTo = 0;
			await foreach (var row in LinesAsync(file.Path, from, cancellationToken).ConfigureAwait(false))
			{
				line++;
				if (!RawEvent.TryParse(row.Line.Span, out var value))
				{
					// Line numbers start at 1, so 0 means no run of unparseable lines is open;
					// consecutive failures widen a single range.
					skippedFrom = skippedFrom is 0 ? line : skippedFrom;
					skippedTo = line;
					continue;
				}

				// A parsed line closes any open run of unparseable lines, even when the event is
				// then filtered out.
				Skip(file, ref skippedFrom, skippedTo);
				if (!Passes(value, row.Line.Span, out var message, out var exception))
				{
					continue;
				}

				var found = new LogEvent($"{file.Name}:{row.Offset}", value.Time, value.Level, value.Source, value.PluginId, value.GenerationId, value.Owner, value.Workspace, message, exception);
				if (!Fits(found))
				{
					return row.Offset;
				}

				Events.Add(found);
			}

			Skip(file, ref skippedFrom, skippedTo);
			return null;
		}

		private void Skip(LogFile file, ref long from, long to)
		{
			if (from == 0)
			{
				return;
			}

			Skipped.Add(from == to ? $"{file.Name} line {from}: unsupported-format" : $"{file.Name} lines {from}-{to}: unsupported-format");
			from = 0;
		}

		private bool Passes(RawEvent value, ReadOnlySpan<byte> line, out string message, out string? exception)
		{
			message = string.Empty;
			exception = null;
			// An event whose run id is missing or not a GUID has a null RunId and never matches.
			// An event with an OwnerId field is compared with the caller, while one without it
			// passes this check for any caller.
			if (value.RunId != runId
				|| value.Level < query.MinimumLevel
				|| value.Time < query.From
				|| value.Time > query.To
				|| query.PluginId is { } plugin && value.PluginId != plugin
				|| query.GenerationId is { } generation && value.GenerationId != generation
				|| query.Workspace is { } workspace && !string.Equals(value.Workspace, workspace, StringComparison.Ordinal)
				|| value.OwnerNamed && value.Owner != caller)
			{
				return false;
			}

			// Message and exception text are decoded only after the cheaper field filters pass.
			message = value.MessageIn(line);
			exception = value.ExceptionIn(line);
			return query.Text is not { } text || message.Contains(text, StringComparison.OrdinalIgnoreCase) || exception?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
		}

		private bool Fits(LogEvent found)
		{
			json.ResetWrittenCount();
			using (var writer = new Utf8JsonWriter(json))
			{
				Write(writer, found);
			}

			// Every event after the first adds one byte for the separating comma.
			var cost = json.WrittenCount + (Events.Count > 0 ? 1 : 0);
			// The first event is always accepted even if it alone exceeds MaxBytes, so each page
			// makes progress. With MaxBytes 100, a 150-byte first event is kept (used 152), and
			// the next event ends the page.
			if (Events.Count > 0 && used + cost > query.MaxBytes)
			{
				return false;
			}

			used += cost;
			return true;
		}

		private static void Write(Utf8JsonWriter writer, LogEvent found)
		{
			writer.WriteStartObject();
			writer.WriteString("id", found.Id);
			writer.WriteString("time", found.Time);
			writer.WriteString("level", found.Level switch
			{
				LogLevel.Trace => "verbose",
				LogLevel.Debug => "debug",
				LogLevel.Information => "information",
				LogLevel.Warning => "warning",
				LogLevel.Error => "error",
				_ => "fatal"
			});
			if (found.Source is { } source)
			{
				writer.WriteString("source", source);
			}

			if (found.PluginId is { } plugin)
			{
				writer.WriteString("pluginId", plugin);
			}

			if (found.GenerationId is { } generation)
			{
				writer.WriteString("generationId", generation);
			}

			if (found.Owner is { } owner)
			{
				writer.WriteStartObject("owner");
				writer.WriteString("id", owner.Id);
				writer.WriteEndObject();
			}

			if (found.Workspace is { } workspace)
			{
				writer.WriteString("workspace", workspace);
			}

			writer.WriteString("message", found.Message);
			if (found.Exception is { } exception)
			{
				writer.WriteString("exception", exception);
			}

			writer.WriteEndObject();
		}
	}

	private readonly record struct RawEvent(
		DateTimeOffset Time,
		LogLevel Level,
		Guid? RunId,
		string? Source,
		string? PluginId,
		Guid? GenerationId,
		bool OwnerNamed,
		ConversationOwner? Owner,
		string? Workspace,
		int MessageAt,
		int ExceptionAt)
	{
		internal string MessageIn(ReadOnlySpan<byte> line) => StringAt(line, MessageAt) ?? string.Empty;

		internal string? ExceptionIn(ReadOnlySpan<byte> line) => StringAt(line, ExceptionAt);

		/// <summary>
		/// The offset points at the start of a JSON string token; reading it yields the unescaped
		/// text.
		/// </summary>
		private static string? StringAt(ReadOnlySpan<byte> line, int at)
		{
			if (at < 0)
			{
				return null;
			}

			var reader = new Utf8JsonReader(line[at..]);
			reader.Read();
			return reader.GetString();
		}

		internal static bool TryParse(ReadOnlySpan<byte> line, out RawEvent value)
		{
			value = default;
			// Only lines starting with '{' are parsed; anything else counts as an
			// unsupported-format line.
			if (line.IsEmpty || line[0] != '{')
			{
				return false;
			}

			try
			{
				var reader = new Utf8JsonReader(line);
				reader.Read();
				DateTimeOffset? time = null;
				string? level = null, source = null, pluginId = null, run = null, generation = null, ownerId = null, workspace = null;
				int message = -1, template = -1, exception = -1;
				while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
				{
					var field = reader.ValueTextEquals("@t"u8) ? Field.Time
						: reader.ValueTextEquals("@m"u8) ? Field.Message
						: reader.ValueTextEquals("@mt"u8) ? Field.Template
						: reader.ValueTextEquals("@l"u8) ? Field.Level
						: reader.ValueTextEquals("@x"u8) ? Field.Exception
						: reader.ValueTextEquals("ApplicationRunId"u8) ? Field.Run
						: reader.ValueTextEquals("SourceContext"u8) ? Field.Source
						: reader.ValueTextEquals("PluginId"u8) ? Field.Plugin
						: reader.ValueTextEquals("GenerationId"u8) ? Field.Generation
						: reader.ValueTextEquals("OwnerId"u8) ? Field.OwnerId
						: reader.ValueTextEquals("Workspace"u8) ? Field.Workspace
						: Field.Other;
					reader.Read();
					// Nested values are skipped whole, and non-string scalars are ignored, so a
					// known field with a non-string value keeps its default.
					if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
					{
						reader.Skip();
						continue;
					}

					if (reader.TokenType != JsonTokenType.String)
					{
						continue;
					}

					switch (field)
					{
						// An unparsable timestamp leaves time null, which later rejects the whole
						// line.
						case Field.Time: time = reader.TryGetDateTimeOffset(out var parsed) ? parsed : null; break;
						// Message, template and exception keep only their token offsets in the
						// line, and StringAt decodes them later on demand.
						case Field.Message: message = (int)reader.TokenStartIndex; break;
						case Field.Template: template = (int)reader.TokenStartIndex; break;
						case Field.Level: level = reader.GetString(); break;
						case Field.Exception: exception = (int)reader.TokenStartIndex; break;
						case Field.Run: run = reader.GetString(); break;
						case Field.Source: source = reader.GetString(); break;
						case Field.Plugin: pluginId = reader.GetString(); break;
						case Field.Generation: generation = reader.GetString(); break;
						case Field.OwnerId: ownerId = reader.GetString(); break;
						case Field.Workspace: workspace = reader.GetString(); break;
					}
				}

				// The line must be exactly one top-level object with no trailing token, and it
				// must have a valid timestamp and level; otherwise it is reported as unsupported.
				if (reader.TokenType == JsonTokenType.EndObject && !reader.Read() && time is { } timestamp && LevelNamed(level) is { } serilogLevel)
				{
					value = new RawEvent(
						timestamp,
						serilogLevel,
						Guid.TryParse(run, out var app) ? app : null,
						source,
						pluginId,
						Guid.TryParse(generation, out var live) ? live : null,
						ownerId is not null,
						Guid.TryParse(ownerId, out var owner) ? new ConversationOwner(owner) : null,
						workspace,
						message >= 0 ? message : template,
						exception);
					return true;
				}
			}
			catch (JsonException)
			{
			}

			return false;
		}

		/// <summary>
		/// A missing level counts as Information. A name must round-trip exactly, so "3" or
		/// "warning" parse as enum values but fail the ToString comparison and are rejected.
		/// </summary>
		private static LogLevel? LevelNamed(string? name)
			=> name is null
				? LogLevel.Information
				: !Enum.TryParse<Serilog.Events.LogEventLevel>(name, out var value) || value.ToString() != name ? null : LevelOf(value);

		private enum Field { Other, Time, Message, Template, Level, Exception, Run, Source, Plugin, Generation, OwnerId, Workspace }
	}
}
