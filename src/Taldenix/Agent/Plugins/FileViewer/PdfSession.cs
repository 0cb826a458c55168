using Taldenix.Agent.Common.UI.Pdf;
using Taldenix.Common.Pdf;
using Taldenix.FileViewer.Contracts;

namespace Taldenix.Agent.Plugins.FileViewer;

public sealed record PdfPosition(int Page, PdfZoom Zoom);

public sealed record PdfLoad(PdfOpenStatus Status, OpenPdf? Document);

/// <summary>An open PDF document with its password and current position.</summary>
public sealed class OpenPdf(IPdfDocument document, string? password) : IAsyncDisposable {
	public IPdfDocument Document { get; } = document;
	/// <summary>
	/// Kept so a refresh can reopen the protected document without asking again.
	/// </summary>
	internal string? Password { get; } = password;
	/// <summary>
	/// Starts at page index 0 fitted to width.
	/// </summary>
	public PdfPosition Position { get; set; } = new(0, new PdfZoom.FitWidth());

	/// <summary>Raised when a view asks for another page.</summary>
	public event Action<int>? PageRequested;
	/// <summary>
	/// Only raises the event; the page change is up to the subscribers.
	/// </summary>
	public void RequestPage(int pageIndex) => PageRequested?.Invoke(pageIndex);

	/// <summary>
	/// Disposing releases the underlying document; the owner must not use Document afterwards.
	/// </summary>
	public ValueTask DisposeAsync() => Document.DisposeAsync();
}
