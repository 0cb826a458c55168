using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>The crash-report lookup engine: find recent reports filed by the program, pick the requested report, summarize it, and stream its bytes in pages that end at line breaks where possible. The platform supplies the files and their summaries through <see cref="ICrashReports"/>.</summary>
internal sealed class CrashReportCatalog
{
	internal static readonly TimeSpan Window = TimeSpan.FromDays(7);

	private readonly ICrashReports crashReports;
	private readonly IReadOnlyList<string> previousRunCandidates;

	internal const string ProgramPrefix = "Taldenix";
	internal const int MaxListed = 10;

	public CrashReportCatalog(ICrashReports reports, IReadOnlyList<string> previousRunCandidates)
	{
		crashReports = reports;
		this.previousRunCandidates = previousRunCandidates;
	}

	/// <summary>Reports carried across the session's lineage are listed first (they are what the previous run itself tells about); the found reports then fill the remaining slots.</summary>
	internal CrashReportList List()
	{
		(IReadOnlyList<string> files, int hidden) = Listed();
		var reports = new List<CrashReportSummary>();
		reports.AddRange(files.Select(Summary));
		return new CrashReportList(reports.AsReadOnly(), hidden);
	}

	/// <summary>Up to <paramref name="maxBytes"/> bytes of a listed report, starting where <paramref name="cursor"/> left off; nothing for a report that is not listed.</summary>
	internal CrashReportPage? Read(string path, int maxBytes, string? cursor)
	{
		ArgumentNullException.ThrowIfNull(path);
		// Four bytes is the longest UTF-8 character, so every page can hold at least one whole
		// character and still advance.
		ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 4);
		// Only listed paths can be read, so a caller cannot name an arbitrary file.
		if (!Listed().Files.Contains(path, StringComparer.Ordinal))
			return null;
		byte[] text;
		try
		{
			text = crashReports.ReadText(path);
		}
		catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
		{
			return null;
		}
		// A cursor decoding to an offset beyond the current text length is rejected, which also
		// catches a report that shrank since the cursor was made.
		var position = cursor is null ? 0 : CrashReportCursor.Start(cursor, path, text.Length)
			?? throw new ArgumentException("The cursor is malformed or belongs to another report.", nameof(cursor));
		// Summed as long so a large maxBytes near int.MaxValue cannot overflow.
		var stop = (int)Math.Min(position + (long)maxBytes, text.Length);
		var next = text.Length;
		if (stop < text.Length)
		{
			// Searches backwards from the last byte of the page, over at most the page's bytes,
			// for the last line break inside it.
			var newline = Array.LastIndexOf(text, (byte)'\n', stop - 1, stop - position);
			if (newline >= 0)
				next = newline + 1;
			else
			{
				next = stop;
				// With no line break, back up past UTF-8 continuation bytes (10xxxxxx) so a
				// character is never split; for example, a stop landing on the second byte of a
				// two-byte character moves back one byte.
				while (next > position && (text[next] & 0b1100_0000) == 0b1000_0000)
					next--;
			}
		}
		// The summary comes with the first page only; pages reached by cursor omit it. The last
		// page has no cursor.
		return new CrashReportPage(cursor is not null ? null : crashReports.Summarize(path, text),
			Encoding.UTF8.GetString(text, position, next - position),
			next < text.Length ? new CrashReportCursor(path, next).Encode() : null);
	}

	private (IReadOnlyList<string> Files, int Hidden) Listed()
	{
		// Previous-run candidates come first; duplicates found again on disk are skipped by
		// ordinal path.
		var files = previousRunCandidates.ToList();
		var listed = new HashSet<string>(files, StringComparer.Ordinal);
		foreach (var file in crashReports.Find(ProgramPrefix, DateTime.UtcNow - Window))
			if (listed.Add(file.Path))
				files.Add(file.Path);
		// At most MaxListed paths are returned; Hidden counts the rest, for example 14 candidates
		// give 10 listed and 4 hidden.
		var shown = Math.Min(MaxListed, files.Count);
		return (files.Slice(0, shown), files.Count - shown);
	}

	/// <summary>A report that cannot be read is still worth listing: the summary tells why it is missing.</summary>
	private CrashReportSummary Summary(string path)
	{
		try
		{
			return crashReports.Summarize(path, crashReports.ReadText(path));
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return new CrashReportSummary(path, null, null, null, null, null, null, null,
				$"The report could not be read: {exception.Message}");
		}
	}

	private static readonly JsonSerializerOptions CursorJson = new(JsonSerializerDefaults.General);

	/// <summary>The position after a page: the byte offset, checked against the report it was made for (so it cannot address anything else).</summary>
	private sealed record CrashReportCursor(string Path, long Offset)
	{
		/// <summary>
		/// The cursor is JSON of path and offset, Base64Url-encoded so it can travel as a plain
		/// token.
		/// </summary>
		internal string Encode() => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(this, CursorJson));

		internal static int? Start(string text, string path, int length)
		{
			try
			{
				var cursor = JsonSerializer.Deserialize<CrashReportCursor>(Base64Url.DecodeFromChars(text.AsSpan()), CursorJson);
				// Offset equal to the length is accepted, meaning the end of the report.
				if (cursor is not null && string.Equals(cursor.Path, path, StringComparison.Ordinal) && cursor.Offset >= 0 && cursor.Offset <= length)
					return (int)cursor.Offset;
			}
			catch (Exception exception) when (exception is FormatException or JsonException) 
			{
			}
			// Any malformed or mismatched cursor yields null, which Read turns into an
			// ArgumentException.
			return null;
		}
	}
}

/// <summary>Crash reports on a platform without storage the menu hosts read: no reports, and anything asked of them is a bug there.</summary>
internal sealed class NoCrashReports : ICrashReports
{
	public IReadOnlyList<CrashReportFile> Find(string namePrefix, DateTime sinceUtc) => Array.Empty<CrashReportFile>();

	public byte[] ReadText(string path) => throw new PlatformNotSupportedException("This platform's crash reports are not read.");

	public CrashReportSummary Summarize(string path, byte[] text) => throw new PlatformNotSupportedException("This platform's crash reports are not read.");
}
