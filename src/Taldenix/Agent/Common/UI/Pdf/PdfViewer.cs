using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Taldenix.Common.Pdf;

namespace Taldenix.Agent.Common.UI.Pdf;

/// <summary>
/// The pages of a PDF one under the other, each rendered by the document when it first comes into view, at a
/// <see cref="PdfZoom"/>; with a find over the pages' text and a page to go to.
/// </summary>
public sealed class PdfViewer : UserControl, IDisposable
{
    /// <summary>The document renders at most this many pixels a side per call.</summary>
    private const int Tile = 1024;
    private const double Gap = 8;
    private readonly ScrollViewer scroller = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
    private readonly StackPanel pages = new() { Spacing = Gap, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
    private readonly CancellationTokenSource closing = new();
    private readonly List<Image> images = [];
    private readonly Dictionary<int, double> rendered = [];
    private readonly List<(int Page, PdfRect Box)> matches = [];
    private IReadOnlyList<string>?[] texts = [];
    private PdfRect[]?[] boxes = [];
    private IPdfDocument? document;
    private PdfZoom zoom = new PdfZoom.FitWidth();
    private double scale = 1;

    public PdfViewer()
    {
        scroller.Content = pages;
        Content = scroller;
        scroller.ScrollChanged += (_, _) => RenderVisible();
        scroller.SizeChanged += (_, _) => Layout();
    }

    /// <summary>The document shown; the viewer renders from it but does not own it.</summary>
    public IPdfDocument? Document
    {
        get => document;
        set
        {
            document = value;
            images.Clear();
            pages.Children.Clear();
            matches.Clear();
            rendered.Clear();
            texts = new IReadOnlyList<string>?[value?.Pages.Count ?? 0];
            boxes = new PdfRect[]?[texts.Length];
            foreach (var _ in value?.Pages ?? [])
            {
                var image = new Image { Stretch = Stretch.Fill };
                images.Add(image);
                pages.Children.Add(new Border { Background = Brushes.White, Child = image });
            }
            Layout();
            if (value is not null) _ = ReadTextAsync(value);
        }
    }

    public PdfZoom Zoom
    {
        get => zoom;
        set { zoom = value; Layout(); }
    }

    /// <summary>The 0-based index of the page at the top of the view.</summary>
    public int CurrentPage
    {
        get
        {
            var top = scroller.Offset.Y;
            for (var index = 0; index < images.Count; index++)
            {
                if (Top(index) + PageHeight(index) + Gap > top) return index;
            }
            return Math.Max(0, images.Count - 1);
        }
    }

    /// <summary>The 1-based index of the selected match, 0 when there is none.</summary>
    public int CurrentMatch { get; private set; }

    public void GoToPage(int index)
    {
        if (index < 0 || index >= images.Count) return;
        scroller.Offset = new Vector(scroller.Offset.X, Top(index));
        RenderVisible();
    }

    /// <summary>Counts the text lines that hold the query on every page whose text is read, and goes to the first.</summary>
    public int Find(string query)
    {
        matches.Clear();
        CurrentMatch = 0;
        if (string.IsNullOrEmpty(query) || document is null) return 0;
        for (var page = 0; page < texts.Length; page++)
        {
            if (texts[page] is not { } lines) continue;
            for (var line = 0; line < lines.Count; line++)
            {
                if (lines[line].Contains(query, StringComparison.OrdinalIgnoreCase)) matches.Add((page, boxes[page]![line]));
            }
        }
        if (matches.Count > 0) Select(1);
        return matches.Count;
    }

    public void FindNext()
    {
        if (matches.Count > 0) Select(CurrentMatch % matches.Count + 1);
    }

    public void FindPrevious()
    {
        if (matches.Count > 0) Select(CurrentMatch <= 1 ? matches.Count : CurrentMatch - 1);
    }

    public void Dispose()
    {
        closing.Cancel();
        closing.Dispose();
    }

    private void Select(int match)
    {
        CurrentMatch = match;
        var (page, box) = matches[match - 1];
        scroller.Offset = new Vector(scroller.Offset.X, Top(page) + Math.Max(0, box.Top * scale));
        RenderVisible();
    }

    private async Task ReadTextAsync(IPdfDocument source)
    {
        var read = new IReadOnlyList<string>?[source.Pages.Count];
        var found = new PdfRect[]?[source.Pages.Count];
        for (var page = 0; page < source.Pages.Count; page++)
        {
            try
            {
                var lines = await source.TextAsync(page, closing.Token).ConfigureAwait(false);
                read[page] = [.. lines.Select(line => line.Text)];
                found[page] = [.. lines.Select(line => line.Box)];
            }
            catch (OperationCanceledException) { return; }
            catch (Exception error) when (error is IOException or ObjectDisposedException or ArgumentOutOfRangeException) { }
        }
        Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(document, source)) return;
            texts = read;
            boxes = found;
        });
    }

    private double PageHeight(int index) => document!.Pages[index].Height * scale;

    private double Top(int index)
    {
        var top = 0d;
        for (var page = 0; page < index; page++) top += PageHeight(page) + Gap;
        return top;
    }

    private void Layout()
    {
        if (document is null || document.Pages.Count == 0) return;
        var first = document.Pages[0];
        var width = Math.Max(1, scroller.Bounds.Width - 24);
        var height = Math.Max(1, scroller.Bounds.Height - Gap);
        scale = zoom switch
        {
            PdfZoom.Percent percent => percent.Value / 100d,
            PdfZoom.FitPage => Math.Min(width / first.Width, height / first.Height),
            _ => width / first.Width,
        };
        if (!double.IsFinite(scale) || scale <= 0) scale = 1;
        for (var index = 0; index < images.Count; index++)
        {
            images[index].Width = document.Pages[index].Width * scale;
            images[index].Height = document.Pages[index].Height * scale;
        }
        RenderVisible();
    }

    private void RenderVisible()
    {
        if (document is null) return;
        var top = scroller.Offset.Y;
        var bottom = top + Math.Max(scroller.Bounds.Height, 1);
        for (var index = 0; index < images.Count; index++)
        {
            var start = Top(index);
            if (start > bottom) break;
            if (start + PageHeight(index) < top || rendered.TryGetValue(index, out var at) && at == scale) continue;
            rendered[index] = scale;
            _ = RenderAsync(document, index, scale);
        }
    }

    /// <summary>Renders one page in tiles the document accepts and shows it when the viewer still shows that document.</summary>
    private async Task RenderAsync(IPdfDocument source, int index, double at)
    {
        var page = source.Pages[index];
        var width = Math.Max(1, (int)Math.Ceiling(page.Width * at));
        var height = Math.Max(1, (int)Math.Ceiling(page.Height * at));
        var pixels = new byte[width * height * 4];
        try
        {
            for (var y = 0; y < height; y += Tile)
            {
                for (var x = 0; x < width; x += Tile)
                {
                    var area = new PdfPixelArea(x, y, Math.Min(Tile, width - x), Math.Min(Tile, height - y));
                    if (await source.RenderAsync(index, at, area, closing.Token).ConfigureAwait(false) is not { } tile) return;
                    for (var row = 0; row < Math.Min(tile.Height, area.Height); row++)
                    {
                        Buffer.BlockCopy(tile.Rgba, row * tile.Width * 4, pixels, ((y + row) * width + x) * 4, Math.Min(tile.Width, area.Width) * 4);
                    }
                }
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception error) when (error is IOException or ObjectDisposedException or ArgumentOutOfRangeException)
        {
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(document, source) || index >= images.Count) return;
            var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Rgba8888, AlphaFormat.Unpremul);
            using (var buffer = bitmap.Lock())
            {
                for (var row = 0; row < height; row++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(pixels, row * width * 4, buffer.Address + row * buffer.RowBytes, width * 4);
                }
            }
            (images[index].Source as IDisposable)?.Dispose();
            images[index].Source = bitmap;
        });
    }
}
