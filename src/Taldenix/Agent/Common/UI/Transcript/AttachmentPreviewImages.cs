using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Errors;

namespace Taldenix.Agent.Common.UI.Transcript;

/// <summary>Embedded image bytes that have been decoded, including their immutable intrinsic dimensions.</summary>
/// <param name="Width">The image width recorded in the artifact, or <see langword="null" />.</param>
/// <param name="Height">The image height recorded in the artifact, or <see langword="null" />.</param>
public sealed record PreviewImage(Bitmap Bitmap, int? Width, int? Height);

/// <summary>
/// Shared, reference-counted image previews. Each source is decoded once; every repainted bubble
/// leases the same decoded bitmap and can immediately show it again.
/// </summary>
public sealed class AttachmentPreviewImages : IDisposable
{
	private readonly object gate = new();
	/// <summary>
	/// One entry per source, matched by the source's own equality; it stays until its lease count
	/// reaches zero and the UI thread has gone idle.
	/// </summary>
	private readonly Dictionary<object, Entry> entries = new();
	private readonly Func<object, CancellationToken, Task<(ReadOnlyMemory<byte> Data, int? Width, int? Height)?>> readImage;
	private bool disposed;

	/// <summary>Creates the cache around a function that resolves image bytes for a source.</summary>
	public AttachmentPreviewImages(Func<object, CancellationToken, Task<(ReadOnlyMemory<byte> Data, int? Width, int? Height)?>> readImage) =>
		this.readImage = readImage;

	internal int Leased { get { lock (gate) return entries.Count; } }

	/// <summary>Leases the image for a source. Dispose the lease when the bubble disappears.</summary>
	public Lease Acquire(object source)
	{
		ArgumentNullException.ThrowIfNull(source);
		lock (gate)
		{
			// After Dispose, a lease carries no entry: its Image completes with null, and
			// disposing it changes nothing.
			if (disposed) return new Lease(this, source, null);
			if (!entries.TryGetValue(source, out var entry))
			{
				entry = new Entry();
				// The entry exists before the decode starts so the decode can observe the entry's
				// own Stop token.
				entry.Image = MakeAsync(source, entry.Stop.Token);
				entries.Add(source, entry);
			}
			entry.Leases++;
			return new Lease(this, source, entry);
		}
	}

	private void Release(object source, Entry entry)
	{
		// Only the release that brings the count to zero schedules a drop; the others return while
		// still holding the lock.
		lock (gate) if (--entry.Leases > 0) return;
		// A scroll can immediately return a bubble. Re-check once the UI thread is idle; only an entry
		// that is still without leases by then is dropped.
		Dispatcher.UIThread.Post(() => DropWhenUnused(source, entry), DispatcherPriority.Background);
	}

	private void DropWhenUnused(object source, Entry entry)
	{
		lock (gate)
		{
			// A bubble may have reacquired the source, or Dispose may already have removed this
			// entry; in either case nothing is dropped.
			if (entry.Leases > 0 || !entries.TryGetValue(source, out var current) || !ReferenceEquals(current, entry)) return;
			entries.Remove(source);
		}
		_ = Drop(entry);
	}

	private async Task<PreviewImage?> MakeAsync(object source, CancellationToken cancellationToken)
	{
		// Fetch the bytes this one time, off the UI thread; every repainted bubble leases the result.
		await Task.Yield();
		try
		{
			if (await readImage(source, cancellationToken) is not { } image || cancellationToken.IsCancellationRequested) return null;
			using var stream = StreamOf(image.Data);
			return new PreviewImage(new Bitmap(stream), image.Width, image.Height);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Only cancellation of this entry's own token is silent; any other
			// OperationCanceledException is logged as a failure.
			return null;
		}
		catch (Exception error)
		{
			UiRegion.Log?.Invoke(new UiFailure("attachment-preview", null, error));
			// A present-but-bad payload leaves a null entry: every bubble shows the unavailable icon.
			return null;
		}
	}

	private static MemoryStream StreamOf(ReadOnlyMemory<byte> data) =>
		// Reuse the backing array when there is one; any other memory is copied.
		System.Runtime.InteropServices.MemoryMarshal.TryGetArray(data, out var segment)
			? new MemoryStream(segment.Array!, segment.Offset, segment.Count, false)
			: new MemoryStream(data.ToArray(), false);

	private static async Task Drop(Entry entry)
	{
		// Cancel first so a pending read or decode stops before the finished image is disposed.
		await entry.Stop.CancelAsync();
		(await entry.Image.ConfigureAwait(false))?.Bitmap.Dispose();
		// The token source is disposed only after Image has completed, once the decode can no
		// longer read the token.
		entry.Stop.Dispose();
	}

	/// <summary>Cancels pending work, disposes decoded images, and refuses later leases.</summary>
	public void Dispose()
	{
		Entry[] removed;
		lock (gate)
		{
			if (disposed) return;
			disposed = true;
			// Snapshot under the lock; the drops await decodes, so they run outside it.
			removed = [.. entries.Values];
			entries.Clear();
		}
		foreach (var entry in removed) _ = Drop(entry);
	}

	internal sealed class Entry
	{
		public int Leases;
		public CancellationTokenSource Stop { get; } = new();
		// Starts completed-empty, so an entry's Image is never null.
		public Task<PreviewImage?> Image { get; set; } = Task.FromResult<PreviewImage?>(null);
	}

	/// <summary>One bubble's reference to a shared preview. Dispose exactly once.</summary>
	public sealed class Lease : IDisposable
	{
		private readonly AttachmentPreviewImages images;
		private readonly object source;
		private Entry? entry;
		/// <summary>Completes with the image, or <see langword="null" /> when none can be shown.</summary>
		public Task<PreviewImage?> Image { get; }

		internal Lease(AttachmentPreviewImages images, object source, Entry? entry)
		{
			this.images = images;
			this.source = source;
			this.entry = entry;
			Image = entry?.Image ?? Task.FromResult<PreviewImage?>(null);
		}

		public void Dispose()
		{
			// The exchange makes a second Dispose a no-op, so each lease decrements the count at
			// most once.
			var released = Interlocked.Exchange(ref entry, null);
			if (released is not null) images.Release(source, released);
		}
	}
}
