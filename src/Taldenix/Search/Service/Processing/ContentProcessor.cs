/*
 * Turns one stored input into searchable text and, when publishing, into embedded index chunks.
 * ReadAsync picks a path from the normalized media type: inline text is used as is, images are
 * decoded and OCR'd, audio and video use a stored transcript plus optionally decoded video frames,
 * PDFs use per-page text with OCR on empty pages, and any other type goes to the first document
 * format that reads it. Each extracted piece is appended with a newline separator, and its regions
 * are shifted to UTF-8 byte offsets in the combined text. ProcessAsync chunks and embeds that
 * text, embeds visual frames as they arrive, and turns the caught failures into a joined message
 * instead of throwing.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Taldenix.Common.Pdf;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Common.Media;
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;
using Taldenix.Search.Service.Indexing;

namespace Taldenix.Search.Service.Processing;

/// <summary>Extracts searchable representations and prepares index publications.</summary>
internal sealed class ContentProcessor
{
	private readonly IEmbeddingInference embeddings;
	private readonly string modelId;
	private readonly IPdfEngine pdf;
	private readonly IReadOnlyList<IDocumentFormat> documents;
	private readonly IMediaDecodingEngine media;
	private readonly ITextRecognitionEngine ocr;
	/// <summary>
	/// Queried for OCR language tags before every OCR call, so the tags can change between pages or
	/// frames.
	/// </summary>
	private readonly Func<CancellationToken, Task<IReadOnlyList<string>>> languages;
	/// <summary>
	/// Image OCR, image decoding, page OCR and video frame failures append the exception message
	/// after their constant; the embedding message is added as is.
	/// </summary>
	internal const string EmbeddingUnavailable = "Embedding processing is unavailable.";
	internal const string ImageOcrUnavailable = "Image OCR is unavailable.";
	internal const string ImageDecodingUnavailable = "Image decoding is unavailable.";
	internal const string PageOcrUnavailable = "PDF page OCR is unavailable.";
	internal const string VideoFramesUnavailable = "Video frame decoding is unavailable.";

	/// <summary>Initializes processing dependencies.</summary>
	public ContentProcessor(IEmbeddingInference embeddings, string modelId, IPdfEngine pdf, IReadOnlyList<IDocumentFormat> documents,
		IMediaDecodingEngine media, ITextRecognitionEngine ocr, Func<CancellationToken, Task<IReadOnlyList<string>>> languages)
	{
		this.embeddings = embeddings;
		this.modelId = modelId;
		this.pdf = pdf;
		this.documents = documents;
		this.media = media;
		this.ocr = ocr;
		this.languages = languages;
	}

	/// <summary>Extracts the searchable content of one input without embedding it.</summary>
	internal Task<ExtractedContent> ExtractAsync(IndexInput input, CancellationToken token) => ReadAsync(input, null, token);

	/// <summary>
	/// Extraction runs with a callback that embeds each image or video frame on its own as soon as
	/// it is decoded. Text chunks are embedded afterward in one batch, and image chunks follow text
	/// chunks in the result. Failure messages are joined with spaces after ordinal de-duplication,
	/// giving null when there are none.
	/// </summary>
	internal async Task<IndexPublication> ProcessAsync(IndexInput input, CancellationToken token)
	{
		var images = new List<IndexChunk>();
		var embeddingFailed = false;
		var unavailable = new List<string>();
		var extracted = await ReadAsync(input, async (frame, location) =>
		{
			images.AddRange(await EmbedAsync([new(MatchKind.Image, null, null, null, location, null, null)], [new MediaEmbeddingInput(frame.Image)]).ConfigureAwait(false));
			// Returning false tells the video frame loop to stop once embedding has failed; the
			// image loop ignores the result.
			return !embeddingFailed;
		}, token).ConfigureAwait(false);
		// The frame callback may already have added the embedding message during extraction, so
		// extraction messages are inserted ahead of it.
		unavailable.InsertRange(0, extracted.Unavailable);
		// Null text means no piece was extracted, so there are no text chunks and only image
		// chunks can be published.
		var chunks = extracted.Text is null ? Array.Empty<IndexChunk>() : TextChunker.Split(new(MatchKind.Text, extracted.Text, extracted.Regions));
		// Each excerpt is embedded together with the input's title.
		var published = new List<IndexChunk>(await EmbedAsync(chunks, chunks.Select(chunk => new TextEmbeddingInput(chunk.Excerpt, input.Title)).ToArray()).ConfigureAwait(false));
		published.AddRange(images);
		return new(published, unavailable.Count == 0 ? null : string.Join(" ", unavailable.Distinct(StringComparer.Ordinal)));
		// After the first failure every later call returns its chunks without vectors, so the
		// embedding message is added once. On success, each chunk takes the vector at its own
		// index and the result's model fingerprint.
		async Task<IReadOnlyList<IndexChunk>> EmbedAsync(IReadOnlyList<IndexChunk> pending, IReadOnlyList<EmbeddingInput> values)
		{
			// Checked before the empty and failed shortcuts, so a cancelled token throws even when
			// there is nothing to embed.
			token.ThrowIfCancellationRequested();
			if (embeddingFailed || pending.Count == 0) return pending;
			try
			{
				var result = await embeddings.EmbedAsync(new EmbeddingRequest { ModelId = modelId, Inputs = values, Kind = default }, token).ConfigureAwait(false);
				return [.. pending.Select((chunk, index) => chunk with { Vector = result.Vectors[index], ModelFingerprint = result.ModelFingerprint })];
			}
			catch (Exception exception) when (exception is InferenceException or EmbeddingInputTooLongException)
			{
				embeddingFailed = true;
				unavailable.Add(EmbeddingUnavailable);
				return pending;
			}
		}
	}

	/// <summary>
	/// With a null callback, as from ExtractAsync, frames are not embedded and video frames are
	/// never decoded.
	/// </summary>
	private async Task<ExtractedContent> ReadAsync(IndexInput input, Func<VisualFrame, SourceLocation, Task<bool>>? visual, CancellationToken token)
	{
		var text = new StringBuilder();
		var regions = new List<TextRegion>();
		var unavailable = new List<string>();
		var hasText = false;
		void Add(ExtractedText extracted)
		{
			if (hasText) text.Append('\n');
			// The byte count is taken after the separator is appended. For example, after a first
			// piece "héllo" (6 bytes) the separator makes 7, so a region at 0 in the next piece
			// gets StartByte 7.
			long offset = Encoding.UTF8.GetByteCount(text.ToString());
			text.Append(extracted.Text);
			regions.AddRange(extracted.Regions.Select(region => region with { StartByte = offset + region.StartByte }));
			hasText = true;
		}
		token.ThrowIfCancellationRequested();
		// Inline text wins over bytes and media type and becomes one region covering its full
		// UTF-8 length.
		if (input.Text is { } value)
		{
			Add(new(MatchKind.Text, value, [new(0, Encoding.UTF8.GetByteCount(value), MatchKind.Text, input.Location)]));
			return new(text.ToString(), regions, unavailable);
		}
		var bytes = input.Bytes ?? [];
		// Parameters and case are dropped, so "Image/PNG; x=y" becomes "image/png".
		var mediaType = input.MediaType.Split(';', 2)[0].Trim().ToLowerInvariant();
		try
		{
			if (mediaType.StartsWith("image/", StringComparison.Ordinal))
			{
				try
				{
					await foreach (var frame in Frames(mediaType).ConfigureAwait(false))
					{
						// A frame's page and timestamp replace the input's, with the same value
						// for start and end and no line range.
						var location = input.Location with { Page = frame.Page, FirstLine = null, LastLine = null, StartMilliseconds = frame.TimestampMilliseconds, EndMilliseconds = frame.TimestampMilliseconds };
						// OCR runs before the callback, so OCR text is kept even when embedding
						// the frame fails.
						await ReadVisualAsync(() => media.ReadPixelsAsync(frame.Image, token), location, ImageOcrUnavailable).ConfigureAwait(false);
						if (visual is not null) await visual(frame, location).ConfigureAwait(false);
					}
				}
				catch (EngineUnavailableException exception) { unavailable.Add($"{ImageDecodingUnavailable} {exception.Message}"); }
			}
			else if (mediaType.StartsWith("audio/", StringComparison.Ordinal) || mediaType.StartsWith("video/", StringComparison.Ordinal))
			{
				// The transcript is read for both audio and video before any frames are decoded.
				Transcript();
				if (visual is not null && mediaType.StartsWith("video/", StringComparison.Ordinal))
				{
					try
					{
						using var stream = new MemoryStream(bytes, false);
						await foreach (var frame in media.DecodeImagesAsync(stream, mediaType, token).ConfigureAwait(false))
						{
							var location = input.Location with { Page = null, FirstLine = null, LastLine = null, StartMilliseconds = frame.TimestampMilliseconds, EndMilliseconds = frame.TimestampMilliseconds };
							// Stops decoding further frames once the callback reports an embedding
							// failure.
							if (await visual(frame, location).ConfigureAwait(false) is false) break;
						}
					}
					catch (IOException exception) { unavailable.Add($"{VideoFramesUnavailable} {exception.Message}"); }
				}
			}
			else if (mediaType == "application/pdf")
			{
				await ExtractPdfAsync(bytes).ConfigureAwait(false);
			}
			else
			{
				// An unknown type raises InvalidDataException, whose message is recorded verbatim
				// by the catch below.
				var document = documents.FirstOrDefault(candidate => candidate.Reads(mediaType)) ?? throw new InvalidDataException($"Document extraction is unavailable for {mediaType}.");
				using var stream = new MemoryStream(bytes, false);
				var extracted = await document.ExtractAsync(stream, mediaType, token).ConfigureAwait(false);
				// Region locations keep the format's other fields but take the input's Path and
				// RelativePath.
				Add(extracted with { Regions = extracted.Regions.Select(region => region with { Location = region.Location with { Path = input.Location.Path, RelativePath = input.Location.RelativePath } }).ToArray() });
			}
		}
		catch (Exception exception) when (exception is DecoderFallbackException or JsonException or InvalidDataException)
		{
			// Only InvalidDataException keeps its own message; decoder and JSON errors are
			// prefixed.
			unavailable.Add(exception is InvalidDataException ? exception.Message : $"The stored content could not be decoded: {exception.Message}");
		}
		catch (IOException exception) { unavailable.Add(exception.Message); }
		// Text is null only when nothing was added; a piece with empty text still yields an empty
		// string.
		return new(hasText ? text.ToString() : null, regions, unavailable);
		async IAsyncEnumerable<VisualFrame> Frames(string type)
		{
			// PNG and JPEG bytes are passed through undecoded as one frame with no page or
			// timestamp; other image types may decode to several frames.
			if (type is "image/png" or "image/jpeg")
			{
				yield return new(null, null, new BinaryMediaSource(type, bytes));
				yield break;
			}
			using var stream = new MemoryStream(bytes, false);
			await foreach (var frame in media.DecodeImagesAsync(stream, type, token).ConfigureAwait(false))
				yield return frame;
		}
		void Transcript()
		{
			if (input.Transcript is null)
			{
				// Only audio reports a missing transcript; video without one adds nothing here.
				if (!mediaType.StartsWith("video/", StringComparison.Ordinal)) unavailable.Add("No transcript is stored for this media version.");
				return;
			}
			try
			{
				var transcript = JsonSerializer.Deserialize<MediaTranscript>(input.Transcript, SearchJson.Options) ?? throw new InvalidDataException("The stored transcript does not match this media version or has invalid timestamps.");
				// A missing hash is passed to the decoder as an empty string.
				Add(TranscriptDecoder.Decode(transcript, input.Sha256 ?? string.Empty, input.Location));
			}
			catch (Exception exception) when (exception is JsonException or InvalidDataException)
			{
				unavailable.Add("The stored transcript does not match this media version or has invalid timestamps.");
			}
		}
		async Task ReadVisualAsync(Func<Task<RgbPixels>> read, SourceLocation location, string failure)
		{
			try
			{
				var image = await read().ConfigureAwait(false);
				var languageTags = await languages(token).ConfigureAwait(false);
				var value = await ocr.ReadTextAsync(image, languageTags, token).ConfigureAwait(false);
				// Empty OCR output adds no piece and no separator.
				if (value.Length != 0) Add(new(MatchKind.Ocr, value, [new(0, Encoding.UTF8.GetByteCount(value), MatchKind.Ocr, location)]));
			}
			catch (IOException exception) { unavailable.Add($"{failure} {exception.Message}"); }
		}
		async Task ExtractPdfAsync(byte[] pdfBytes)
		{
			try
			{
				var opened = await pdf.OpenAsync(pdfBytes, null, token).ConfigureAwait(false);
				// Any status other than Opened is reported as needing a password.
				if (opened.Status is not PdfOpenStatus.Opened)
				{
					unavailable.Add("PDF extraction requires a password.");
					return;
				}
				// The document is disposed after all pages, including when the method returns
				// early because of an exception.
				await using var document = opened.Document!;
				for (var page = 0; page < document.Pages.Count; page++)
				{
					token.ThrowIfCancellationRequested();
					try
					{
						var lines = await document.TextAsync(page, token).ConfigureAwait(false);
						var value = string.Join('\n', lines.Select(line => line.Text));
						// A page with no text is rendered and OCR'd instead; page numbers in
						// locations are 1-based.
						if (value.Length == 0)
						{
							var location = input.Location with { Page = page + 1, FirstLine = null, LastLine = null };
							await ReadVisualAsync(() => RenderPageAsync(document, page, token), location, PageOcrUnavailable).ConfigureAwait(false);
							continue;
						}
						// An IOException on one page is recorded and the remaining pages are still
						// read.
						Add(new(MatchKind.Text, value, [new(0, Encoding.UTF8.GetByteCount(value), MatchKind.Text, input.Location with { Page = page + 1, FirstLine = null, LastLine = null })]));
					}
					catch (IOException exception) { unavailable.Add($"PDF page text could not be read: {exception.Message}"); }
				}
			}
			catch (IOException exception) { unavailable.Add($"The stored PDF could not be opened: {exception.Message}"); }
			catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
			{
				// Covers native PDF library loading failures.
				unavailable.Add($"PDF extraction is unavailable on this operating system: {exception.Message}");
			}
		}
	}

	/// <summary>
	/// Renders at 300 dpi from 72-point page units, in tiles of at most 1024 pixels. A 612 by 792
	/// point page becomes 2550 by 3300 pixels, which takes 3 by 4 tiles, the last ones 502 wide and
	/// 228 high.
	/// </summary>
	private static async Task<RgbPixels> RenderPageAsync(IPdfDocument document, int page, CancellationToken token)
	{
		var size = document.Pages[page];
		const double scale = 300d / 72d;
		var width = checked((int)Math.Round(size.Width * scale));
		var height = checked((int)Math.Round(size.Height * scale));
		if (width <= 0 || height <= 0) throw new IOException("PDF page image could not be read.");
		// Checked arithmetic throws OverflowException for oversized pages instead of wrapping to a
		// wrong buffer size.
		var image = new byte[checked(width * height * 3)];
		for (var y = 0; y < height; y += 1024)
		{
			for (var x = 0; x < width; x += 1024)
			{
				token.ThrowIfCancellationRequested();
				var tile = await document.RenderAsync(page, scale, new PdfPixelArea(x, y, Math.Min(1024, width - x), Math.Min(1024, height - y)), token).ConfigureAwait(false)
					?? throw new IOException("PDF page image could not be read.");
				// A tile of the wrong size or RGBA length is treated as unreadable, which
				// ReadVisualAsync reports as PDF page OCR being unavailable.
				if (tile.Width != Math.Min(1024, width - x) || tile.Height != Math.Min(1024, height - y) || tile.Rgba.Length != checked(tile.Width * tile.Height * 4))
					throw new IOException("PDF page image could not be read.");
				for (var row = 0; row < tile.Height; row++)
					for (var column = 0; column < tile.Width; column++)
						tile.Rgba.AsSpan((row * tile.Width + column) * 4, 3).CopyTo(image.AsSpan(((y + row) * width + x + column) * 3, 3));
			}
		}
		return new(width, height, image);
	}
}
