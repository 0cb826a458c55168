namespace Taldenix.Agent.Host.Core.Storage;

/// <summary>Measures a folder's contents off the calling thread, skipping reparse points and anything inaccessible.</summary>
public static class FolderSize
{
	/// <summary><c>null</c> when the folder does not exist yet, so callers phrase it as absent rather than as zero bytes.</summary>
	public static Task<long?> MeasureAsync(string folder, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(folder);
		return Task.Run<long?>(() =>
		{
			// Checked inside the task so the existence test also runs off the calling thread.
			if (!Directory.Exists(folder))
			{
				return null;
			}

			var options = new EnumerationOptions
			{
				RecurseSubdirectories = true,
				IgnoreInaccessible = true,
				AttributesToSkip = FileAttributes.ReparsePoint,
			};
			long total = 0;
			foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options))
			{
				// Cancellation is checked per file, so a large tree stops promptly; it surfaces as
				// a cancelled task, not a partial total.
				cancellationToken.ThrowIfCancellationRequested();
				try
				{
					// A file removed or locked after enumeration is skipped rather than failing
					// the whole measurement.
					total += file.Length;
				}
				catch (Exception error) when (error is IOException or UnauthorizedAccessException)
				{
				}
			}
			return total;
		}, cancellationToken);
	}
}
