/*
 * Wraps an opened PDFium document and answers page, text, link and bookmark queries about it. The
 * constructor reads every page size and label and the whole outline up front. Each later query
 * runs through Pdfium.RunAsync, loads its page, and closes the page in a finally block. Positions
 * come back in PDF points with y measured downward, converted by PointToTop. DisposeAsync releases
 * the form environment and document before freeing the native buffers they use.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Taldenix.Common.Pdf;

namespace Taldenix.Common.Pdf.Pdfium;

[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows")]
sealed internal partial class PdfiumDocument : IPdfDocument, IAsyncDisposable
{
	/// <summary>
	/// Width used for any page whose size PDFium cannot report; DefaultHeight plays the same role
	/// for height.
	/// </summary>
	private const float DefaultWidth = 612f;
	private const float DefaultHeight = 792f;
	/// <summary>
	/// Outline recursion stops at this depth; nested entries below it are dropped.
	/// </summary>
	private const int MaximumOutlineDepth = 64;
	/// <summary>
	/// Caps the number of outline entries read in total, across all levels.
	/// </summary>
	private const int MaximumOutlineEntries = 10_000;
	/// <summary>
	/// FPDF_PageToDevice returns whole device pixels, so pages are scaled up by this factor and
	/// divided back, keeping 1/16-point resolution: 100.53 becomes 1608, then 100.5.
	/// </summary>
	private const int DevicePrecision = 16;
	private const int MaximumTile = 1_024;

	private readonly IntPtr document;
	private readonly IntPtr form;
	/// <summary>
	/// Native copy of the file bytes, which PDFium reads from, so it is freed only after the
	/// document is closed.
	/// </summary>
	private readonly IntPtr data;
	private readonly IntPtr info;
	/// <summary>
	/// Set and checked only inside work passed to Pdfium.RunAsync.
	/// </summary>
	private bool disposed;

	internal PdfiumDocument(IntPtr document, IntPtr form, IntPtr data, IntPtr info)
	{
		this.document = document;
		this.form = form;
		this.data = data;
		this.info = info;

		// A negative count gives an empty page list.
		int count = Pdfium.FPDF_GetPageCount(document);
		var pages = new PdfPage[Math.Max(0, count)];
		for (int index = 0; index < pages.Length; index++)
		{
			var native = Pdfium.FPDF_GetPageSizeByIndexF(document, index, out var size) != 0;
			// Null when the page has no label.
			string? label = ReadString((buffer, length) => Pdfium.FPDF_GetPageLabel(document, index, buffer, length));
			pages[index] = new PdfPage((native) ? size.Width : DefaultWidth, (native) ? size.Height : DefaultHeight, label);
		}

		// Pages must be set before the outline is read, because ReadOutline and LocationOf checks
		// use Pages.Count.
		Pages = pages;
		// Shared counter for the recursion; it doubles as the bookmark id, so ids follow
		// depth-first order from 0.
		int entries = 0;
		Bookmarks = ReadOutline(0, 0, ref entries);
	}

	public IReadOnlyList<PdfPage> Pages { get; }
	public IReadOnlyList<PdfBookmark> Bookmarks { get; }

	public Task<PdfBitmap?> RenderAsync(int pageIndex, double scale, PdfPixelArea area, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(area);
		// Checked before scheduling, so a bad area throws straight to the caller rather than
		// faulting the returned task.
		if (area.Width < 1 || area.Width > MaximumTile)
		{
			throw new ArgumentOutOfRangeException(nameof(area), "The area's width must be from 1 to 1024.");
		}

		if (area.Height < 1 || area.Height > MaximumTile)
		{
			throw new ArgumentOutOfRangeException(nameof(area), "The area's height must be from 1 to 1024.");
		}

		return Pdfium.RunAsync(() => Render(pageIndex, scale, area), cancellationToken);
	}

	private PdfBitmap? Render(int pageIndex, double scale, PdfPixelArea area)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		// An out-of-range page yields null here, whereas Text throws.
		if (pageIndex < 0 || pageIndex >= Pages.Count)
		{
			return null;
		}

		var page = Pdfium.FPDF_LoadPage(document, pageIndex);
		if (page == IntPtr.Zero)
		{
			return null;
		}

		try
		{
			// The form hooks are paired; the inner finally closes the form side before the page
			// itself is closed.
			Pdfium.FORM_OnAfterLoadPage(page, form);
			try
			{
				return Draw(page, pageIndex, scale, area);
			}
			finally
			{
				Pdfium.FORM_OnBeforeClosePage(page, form);
			}
		}
		finally
		{
			Pdfium.FPDF_ClosePage(page);
		}
	}

	public Task<IReadOnlyList<PdfTextLine>> TextAsync(int pageIndex, CancellationToken cancellationToken) =>
		Pdfium.RunAsync<IReadOnlyList<PdfTextLine>>(() => Text(pageIndex), cancellationToken);

	/// <summary>
	/// Groups characters into lines: CR or LF ends a line, and so does a character whose top
	/// differs from the line's top by more than half the line's height. For a line spanning tops
	/// 100 to 112, a character at 107 (difference 7, above 6) starts a new line, while one at 104
	/// stays.
	/// </summary>
	private List<PdfTextLine> Text(int pageIndex)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		if (pageIndex < 0 || pageIndex >= Pages.Count)
		{
			throw new ArgumentOutOfRangeException(nameof(pageIndex));
		}

		var page = Pdfium.FPDF_LoadPage(document, pageIndex);
		if (page == IntPtr.Zero)
		{
			throw new IOException("PDF page text could not be read.");
		}

		try
		{
			var textPage = Pdfium.FPDFText_LoadPage(page);
			if (textPage == IntPtr.Zero)
			{
				throw new IOException("PDF page text could not be read.");
			}

			try
			{
				var lines = new List<PdfTextLine>();
				var current = new StringBuilder();
				float left = 0, top = 0, right = 0, bottom = 0;

				void Flush()
				{
					if (current.Length > 0)
					{
						lines.Add(new PdfTextLine(current.ToString(), new PdfRect(left, top, right - left, bottom - top)));
					}

					current.Clear();
				}

				int count = Pdfium.FPDFText_CountChars(textPage);
				if (count < 0)
				{
					throw new IOException("PDF page text could not be read.");
				}

				for (int index = 0; index < count; index++)
				{
					uint unicode = Pdfium.FPDFText_GetUnicode(textPage, index);
					// A CR LF pair flushes twice; the second flush adds nothing because the buffer
					// is already empty.
					if (unicode == 0x0000_000A || unicode == 0x0000_000D)
					{
						Flush();
						continue;
					}

					// Zero code points and characters without a box are dropped and do not widen
					// the line's rectangle.
					if (unicode == 0 || Pdfium.FPDFText_GetLooseCharBox(textPage, index, out var box) == 0)
					{
						continue;
					}

					var (CharacterLeft, CharacterTop) = PointToTop(page, pageIndex, box.Left, box.Top);
					var (CharacterRight, CharacterBottom) = PointToTop(page, pageIndex, box.Right, box.Bottom);
					// Min and max are used because the two corners may come back in either order.
					float characterLeft = Math.Min(CharacterLeft, CharacterRight), characterTop = Math.Min(CharacterTop, CharacterBottom);
					float characterRight = Math.Max(CharacterLeft, CharacterRight), characterBottom = Math.Max(CharacterTop, CharacterBottom);
					if (current.Length > 0 && Math.Abs(characterTop - top) > ((bottom - top) / 2))
					{
						Flush();
					}

					if (current.Length == 0)
					{
						(left, top, right, bottom) = (characterLeft, characterTop, characterRight, characterBottom);
					}
					else
					{
						left = Math.Min(left, characterLeft);
						top = Math.Min(top, characterTop);
						right = Math.Max(right, characterRight);
						bottom = Math.Max(bottom, characterBottom);
					}

					// Code points above U+FFFF become a surrogate pair.
					current.Append(unicode <= 0x0000_FFFF ? ((char)unicode).ToString() : char.ConvertFromUtf32((int)unicode));
				}

				// Emits the last line, which has no trailing line break.
				Flush();
				return lines;
			}
			finally
			{
				Pdfium.FPDFText_ClosePage(textPage);
			}
		}
		finally
		{
			Pdfium.FPDF_ClosePage(page);
		}
	}

	public Task<IReadOnlyList<PdfLink>> LinksAsync(int pageIndex, CancellationToken cancellationToken) =>
		Pdfium.RunAsync<IReadOnlyList<PdfLink>>(() => Links(pageIndex), cancellationToken);

	private List<PdfLink> Links(int pageIndex)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		if (pageIndex < 0 || pageIndex >= Pages.Count)
		{
			return [];
		}

		var page = Pdfium.FPDF_LoadPage(document, pageIndex);
		if (page == IntPtr.Zero)
		{
			return [];
		}

		try
		{
			var links = new List<PdfLink>();
			int start = 0;
			// PDFium advances start on each call, so the loop walks every link annotation once.
			while (Pdfium.FPDFLink_Enumerate(page, ref start, out var annotation) != 0)
			{
				var destination = Pdfium.FPDFLink_GetDest(document, annotation);
				if (destination == IntPtr.Zero)
				{
					var action = Pdfium.FPDFLink_GetAction(annotation);
					// Without a direct destination, only an action of type 1 is asked for one.
					if (action != IntPtr.Zero && Pdfium.FPDFAction_GetType(action).Value == 1)
					{
						destination = Pdfium.FPDFAction_GetDest(document, action);
					}
				}

				if (destination == IntPtr.Zero || Pdfium.FPDFLink_GetAnnotRect(annotation, out var box) == 0)
				{
					continue;
				}

				var location = LocationOf(destination);
				// Links whose target page is outside the document are skipped.
				if (location.Page < 0 || location.Page >= Pages.Count)
				{
					continue;
				}

				var (AnnotationLeft, AnnotationTop) = PointToTop(page, pageIndex, box.Left, box.Top);
				var (AnnotationRight, AnnotationBottom) = PointToTop(page, pageIndex, box.Right, box.Bottom);
				float left = Math.Min(AnnotationLeft, AnnotationRight), top = Math.Min(AnnotationTop, AnnotationBottom);
				links.Add(new PdfLink(new PdfRect(left, top, Math.Abs(AnnotationRight - AnnotationLeft), Math.Abs(AnnotationBottom - AnnotationTop)), location.Page, ResolveTop(location)));
			}

			return links;
		}
		finally
		{
			Pdfium.FPDF_ClosePage(page);
		}
	}

	/// <summary>
	/// Ids without a stored location give null: those whose bookmark had no destination or pointed
	/// outside the document.
	/// </summary>
	public Task<float?> BookmarkTopAsync(int bookmarkId, CancellationToken cancellationToken) => Pdfium.RunAsync(() =>
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		return !bookmarkLocations.TryGetValue(bookmarkId, out var location) ? null : ResolveTop(location);
	}, cancellationToken);

	public async ValueTask DisposeAsync()
	{
		// A second call returns at once, so disposal runs only once; CancellationToken.None keeps
		// it from being skipped.
		await Pdfium.RunAsync(() =>
		{
			if (disposed)
			{
				return true;
			}

			disposed = true;
			// The form environment is left before the document closes, and both before the memory
			// they use is freed.
			Pdfium.FPDFDOC_ExitFormFillEnvironment(form);
			Pdfium.FPDF_CloseDocument(document);
			unsafe
			{
				NativeMemory.Free(info.ToPointer());
				NativeMemory.Free(data.ToPointer());
			}

			return true;
		}, CancellationToken.None).ConfigureAwait(false);
	}

	/// <summary>
	/// Filled by ReadOutline, only for bookmarks whose destination lies on a valid page.
	/// </summary>
	private readonly Dictionary<int, Location> bookmarkLocations = [];

	private List<PdfBookmark> ReadOutline(IntPtr parent, int depth, ref int entries)
	{
		var bookmarks = new List<PdfBookmark>();
		if (depth >= MaximumOutlineDepth)
		{
			return bookmarks;
		}

		// Stops at the entry cap even partway through a sibling list.
		for (var bookmark = Pdfium.FPDFBookmark_GetFirstChild(document, parent); bookmark != IntPtr.Zero && entries < MaximumOutlineEntries; bookmark = Pdfium.FPDFBookmark_GetNextSibling(document, bookmark))
		{
			// Taken before the destination is checked, so every visited bookmark uses an id,
			// including those that lead nowhere.
			int id = entries++;
			var destination = Pdfium.FPDFBookmark_GetDest(document, bookmark);
			if (destination == IntPtr.Zero)
			{
				var action = Pdfium.FPDFBookmark_GetAction(bookmark);
				if (action != IntPtr.Zero && Pdfium.FPDFAction_GetType(action).Value == 1)
				{
					destination = Pdfium.FPDFAction_GetDest(document, action);
				}
			}

			int? pageIndex = null;
			if (destination != IntPtr.Zero)
			{
				var location = LocationOf(destination);
				if (location.Page >= 0 && location.Page < Pages.Count)
				{
					pageIndex = location.Page;
					bookmarkLocations[id] = location;
				}
			}

			string title = ReadString((buffer, length) => Pdfium.FPDFBookmark_GetTitle(bookmark, buffer, length)) ?? "";
			// Children are read right after their parent, so a parent's id is lower than all of
			// its descendants' ids.
			bookmarks.Add(new PdfBookmark(id, title, pageIndex, ReadOutline(bookmark, depth + 1, ref entries)));
		}

		return bookmarks;
	}

	private Location LocationOf(IntPtr destination)
	{
		int pageIndex = Pdfium.FPDFDest_GetDestPageIndex(document, destination);
		int hasX, hasY, hasZoom;
		float x, y, zoom;
		// When PDFium gives no in-page location, only the page is kept, and ResolveTop will then
		// return null.
		if (Pdfium.FPDFDest_GetLocationInPage(destination, out hasX, out hasY, out hasZoom, out x, out y, out zoom) == 0)
		{
			return new Location(pageIndex, HasX: false, X: 0, HasY: false, Y: 0);
		}

		return new Location(pageIndex, hasX != 0, x, hasY != 0, y);
	}

	/// <summary>
	/// Loads the target page because the conversion needs a page handle; a missing X defaults to 0
	/// since only the top is returned.
	/// </summary>
	private float? ResolveTop(Location location)
	{
		if (!location.HasY || location.Page < 0 || location.Page >= Pages.Count)
		{
			return null;
		}

		var page = Pdfium.FPDF_LoadPage(document, location.Page);
		if (page == IntPtr.Zero)
		{
			return null;
		}

		try
		{
			return PointToTop(page, location.Page, (location.HasX) ? location.X : 0, location.Y).Top;
		}
		finally
		{
			Pdfium.FPDF_ClosePage(page);
		}
	}

	/// <summary>
	/// Maps a page-space point to points measured from the top-left of the page at zero rotation.
	/// On a 612 by 792 page, the device area is 9792 by 12672, and a point at y 792 maps to top 0.
	/// </summary>
	private (float Left, float Top) PointToTop(IntPtr page, int pageIndex, double x, double y)
	{
		int width = (int)Math.Round(Pages[pageIndex].Width * DevicePrecision);
		int height = (int)Math.Round(Pages[pageIndex].Height * DevicePrecision);
		Pdfium.FPDF_PageToDevice(page, 0, 0, width, height, 0, x, y, out int deviceX, out int deviceY);
		//  Page space is y-up, while this project's rectangles use the screen-space y-down model.
		return (deviceX / (float)DevicePrecision, deviceY / (float)DevicePrecision);
	}

	/// <summary>
	/// Calls read twice: first with no buffer to learn the byte length, which includes a two-byte
	/// terminator, then to fill the buffer. The bytes are decoded as UTF-16LE without the
	/// terminator, so "Ab" needs 6 bytes and 4 are decoded. A length of 2 or less means an empty
	/// string, returned as null.
	/// </summary>
	private static unsafe string? ReadString(Func<IntPtr, CULong, CULong> read)
	{
		int required = (int)read(IntPtr.Zero, new CULong(0)).Value;
		if (required <= 2)
		{
			return null;
		}

		var buffer = new byte[required];
		fixed (byte* destination = buffer)
		{
			read((IntPtr)destination, new CULong((nuint)required));
		}

		string value = Encoding.Unicode.GetString(buffer, 0, required - 2);
		return value.Length > 0 ? value : null;
	}

	/// <summary>
	/// X and Y are in page space; HasX and HasY say whether the destination gave each value.
	/// </summary>
	private readonly record struct Location(int Page, bool HasX, float X, bool HasY, float Y);
}
