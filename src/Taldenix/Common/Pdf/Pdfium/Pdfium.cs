/*
 * Runs PDFium work on one dedicated background thread. A static queue, created the first time this
 * class is used, starts a worker that initialises the library and then runs queued actions one at
 * a time in the order they arrive. RunAsync wraps a function in such an action and returns a task
 * that ends with its result, exception or cancellation. The remaining members are native entry
 * points, bound through source-generated LibraryImport, and two sequential structs that some of
 * them fill.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Taldenix.Common.Pdf.Pdfium;

/// <summary>
/// The PDFium functions this engine calls, and the one thread that calls them: PDFium is not
/// thread-safe, so every call runs through <see cref="RunAsync{T}"/> on a single worker thread that
/// initialises the library first.
/// </summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows")]
internal static partial class Pdfium
{
	/// <summary>
	/// The runtime's native loader probes this base name with the platform's usual prefix and
	/// extension.
	/// </summary>
	private const string Library = "pdfium";

	/// <summary>
	/// A static field initialiser runs once under the runtime's type-initialisation lock, so only
	/// one worker thread and one queue ever exist.
	/// </summary>
	private static readonly BlockingCollection<Action> Work = StartWorker();

	/// <summary>Runs <paramref name="call"/> on the PDFium thread and completes with its result or exception.</summary>
	public static Task<T> RunAsync<T>(Func<T> call, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(call);
		// A token already cancelled yields a cancelled task and queues nothing.
		if (cancellationToken.IsCancellationRequested)
		{
			return Task.FromCanceled<T>(cancellationToken);
		}

		// Continuations run asynchronously so that awaiting code never resumes inline on the
		// PDFium thread, where it would hold up every queued call behind it.
		var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
		// The collection is unbounded, so adding never blocks the caller.
		Work.Add(() =>
		{
			// A call still queued when its token is cancelled is skipped, not run.
			if (cancellationToken.IsCancellationRequested)
			{
				completion.TrySetCanceled(cancellationToken);
				return;
			}

			try
			{
				// TrySet is used because the task may only be completed once, whichever path
				// reaches it first.
				completion.TrySetResult(call());
			}
			catch (Exception exception)
			{
				// Catching here keeps one failing call from escaping the worker loop, which would
				// end the thread and leave every later task pending forever.
				completion.TrySetException(exception);
			}
		});
		return completion.Task;
	}

	private static BlockingCollection<Action> StartWorker()
	{
		var work = new BlockingCollection<Action>();
		var thread = new Thread(() =>
		{
			// This runs on the worker before it takes any queued item, so every call sees an
			// initialised library on the thread that made it.
			FPDF_InitLibrary();
			// This blocks while the queue is empty and hands out items in the order they were
			// added.
			foreach (var item in work.GetConsumingEnumerable())
			{
				item();
			}
		})
		{
			// A background thread lets the process exit while the worker sits idle, waiting for
			// more work.
			IsBackground = true,
			Name = "PDFium",
		};
		thread.Start();
		return work;
	}

	/// <summary>
	/// Sequential layout matches the native pair of floats, so out parameters marshal directly into
	/// it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct FS_SIZEF
	{
		public float Width;
		public float Height;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct FS_RECTF
	{
		public float Left;
		public float Top;
		public float Right;
		public float Bottom;
	}

	[LibraryImport(Library)]
	public static partial void FPDF_InitLibrary();

	/// <summary>
	/// The password is marshalled as UTF-8, and null passes a null pointer.
	/// </summary>
	[LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
	public static partial IntPtr FPDF_LoadMemDocument64(IntPtr data, nuint size, string? password);

	/// <summary>
	/// CULong matches C's unsigned long, which is 32 bits on Windows and 64 bits on 64-bit Linux
	/// and macOS.
	/// </summary>
	[LibraryImport(Library)]
	public static partial CULong FPDF_GetLastError();

	[LibraryImport(Library)]
	public static partial void FPDF_CloseDocument(IntPtr document);

	[LibraryImport(Library)]
	public static partial int FPDF_GetPageCount(IntPtr document);

	[LibraryImport(Library)]
	public static partial int FPDF_GetPageSizeByIndexF(IntPtr document, int pageIndex, out FS_SIZEF size);

	/// <summary>
	/// Like the bookmark title call, this returns the byte length needed, so a buffer length of
	/// zero can be used to query the size first.
	/// </summary>
	[LibraryImport(Library)]
	public static partial CULong FPDF_GetPageLabel(IntPtr document, int pageIndex, IntPtr buffer, CULong length);

	[LibraryImport(Library)]
	public static partial IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

	[LibraryImport(Library)]
	public static partial void FPDF_ClosePage(IntPtr page);

	[LibraryImport(Library)]
	public static partial int FPDF_PageToDevice(IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate,
		double pageX, double pageY, out int deviceX, out int deviceY);

	[LibraryImport(Library)]
	public static partial void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY,
		int rotate, int flags);

	[LibraryImport(Library)]
	public static partial IntPtr FPDFBitmap_Create(int width, int height, int alpha);

	[LibraryImport(Library)]
	public static partial int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, CULong color);

	[LibraryImport(Library)]
	public static partial IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

	[LibraryImport(Library)]
	public static partial int FPDFBitmap_GetStride(IntPtr bitmap);

	[LibraryImport(Library)]
	public static partial void FPDFBitmap_Destroy(IntPtr bitmap);

	[LibraryImport(Library)]
	public static partial IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr document, IntPtr formInfo);

	[LibraryImport(Library)]
	public static partial void FPDFDOC_ExitFormFillEnvironment(IntPtr form);

	[LibraryImport(Library)]
	public static partial void FORM_OnAfterLoadPage(IntPtr page, IntPtr form);

	[LibraryImport(Library)]
	public static partial void FORM_OnBeforeClosePage(IntPtr page, IntPtr form);

	[LibraryImport(Library)]
	public static partial void FPDF_FFLDraw(IntPtr form, IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY,
		int rotate, int flags);

	[LibraryImport(Library)]
	public static partial IntPtr FPDFText_LoadPage(IntPtr page);

	[LibraryImport(Library)]
	public static partial void FPDFText_ClosePage(IntPtr textPage);

	[LibraryImport(Library)]
	public static partial int FPDFText_CountChars(IntPtr textPage);

	[LibraryImport(Library)]
	public static partial uint FPDFText_GetUnicode(IntPtr textPage, int index);

	[LibraryImport(Library)]
	public static partial int FPDFText_GetLooseCharBox(IntPtr textPage, int index, out FS_RECTF box);

	/// <summary>
	/// startPosition carries the enumeration cursor between calls, and a nonzero return means link
	/// has been set.
	/// </summary>
	[LibraryImport(Library)]
	public static partial int FPDFLink_Enumerate(IntPtr page, ref int startPosition, out IntPtr link);

	[LibraryImport(Library)]
	public static partial IntPtr FPDFLink_GetDest(IntPtr document, IntPtr link);

	[LibraryImport(Library)]
	public static partial IntPtr FPDFLink_GetAction(IntPtr link);

	[LibraryImport(Library)]
	public static partial int FPDFLink_GetAnnotRect(IntPtr link, out FS_RECTF rect);

	[LibraryImport(Library)]
	public static partial CULong FPDFAction_GetType(IntPtr action);

	[LibraryImport(Library)]
	public static partial IntPtr FPDFAction_GetDest(IntPtr document, IntPtr action);

	[LibraryImport(Library)]
	public static partial IntPtr FPDFBookmark_GetFirstChild(IntPtr document, IntPtr bookmark);

	[LibraryImport(Library)]
	public static partial IntPtr FPDFBookmark_GetNextSibling(IntPtr document, IntPtr bookmark);

	[LibraryImport(Library)]
	public static partial IntPtr FPDFBookmark_GetDest(IntPtr document, IntPtr bookmark);

	[LibraryImport(Library)]
	public static partial IntPtr FPDFBookmark_GetAction(IntPtr bookmark);

	[LibraryImport(Library)]
	public static partial CULong FPDFBookmark_GetTitle(IntPtr bookmark, IntPtr buffer, CULong length);

	[LibraryImport(Library)]
	public static partial int FPDFDest_GetDestPageIndex(IntPtr document, IntPtr destination);

	/// <summary>
	/// The has flags report which of x, y and zoom the destination actually specifies.
	/// </summary>
	[LibraryImport(Library)]
	public static partial int FPDFDest_GetLocationInPage(IntPtr destination, out int hasX, out int hasY, out int hasZoom,
		out float x, out float y, out float zoom);
}
