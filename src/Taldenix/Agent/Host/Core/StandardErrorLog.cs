using Serilog;

namespace Taldenix.Agent.Host.Core;

/// <summary>Drains a child's standard error without logging it. A child writes whatever it holds, secrets included, so the lines are discarded; a line may <c>keep</c> its own text for the message a failure will carry. The count is logged so a silent child is distinguishable from one whose output was swallowed.</summary>
internal static class StandardErrorLog
{
	/// <summary>
	/// Returns only once the reader reaches its end or is closed; a closed or broken stream counts
	/// as the end, not an error.
	/// </summary>
	internal static async Task DrainAsync(TextReader reader, ILogger logger, string process, Action<string>? keep = null)
	{
		// A long counter, so a child that writes endlessly cannot overflow the count.
		var lines = 0L;
		try
		{
			while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
			{
				lines++;
				keep?.Invoke(line);
			}
		}
		catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
		// Nothing is logged for an empty stream, so a log line always means the child did write
		// something.
		if (lines > 0)
			logger.Information("{Process} wrote {LineCount} lines to standard error; the lines are not logged", process, lines);
	}
}
