/*
 * Reads a bounded byte range of a tensor artifact's metadata in one of three ways: it hands the
 * read to a configured repository source, reads a local file, or sends an HTTP range request. The
 * requested range is checked before any I/O. Each way then checks that the bytes returned match
 * the request and the artifact's recorded length. Mismatches and access, missing-file, argument
 * and I/O errors inside the read become a result with a state and an issue. Cancellation and other
 * exceptions propagate.
 */
namespace Taldenix.Inference.Tensor.Common;

using Taldenix.Inference.Common;

/// <summary>Side-effect-free public repository and absolute file provider.</summary>
public sealed class TensorArtifactReader : ITensorArtifactReader
{
    /// <summary>
    /// Used when the constructor gets no client, so such instances share one HttpClient.
    /// </summary>
    static readonly HttpClient SharedClient = TensorSourceHttp.CreateClient();
    ITensorModelSource? _repository;
    readonly TensorSourceHttp _http;
    public TensorArtifactReader(ITensorModelSource? repository = null, HttpClient? httpClient = null, TensorSourceAccess? access = null)
    {
        _repository = repository;
        _http = new TensorSourceHttp(httpClient ?? SharedClient, access);
    }
    public async Task<TensorSourceResult<TensorMetadataContent>> ReadMetadataAsync(TensorSourceArtifact artifact, TensorMetadataRead read, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Offset must be non-negative and length must be 1 to 16 MiB without overflowing long;
        // complete-file reads must also start at 0 and stay within 4 MiB. This throw sits outside
        // the try, so it reaches the caller instead of becoming an InvalidRequest result.
        if (read.Offset < 0 || read.Length is < 1 or > 16_777_216 || read.Offset > long.MaxValue - read.Length || !Enum.IsDefined(read.Kind) ||
            (read.Kind == TensorMetadataReadKind.CompleteMetadataFile && (read.Offset != 0 || read.Length > 4_194_304))) { throw new ArgumentException("Invalid metadata range."); }
        try
        {
            // Delegates only when the artifact has repository provenance and a repository was
            // supplied, and substitutes the provenance path.
            if (artifact.Provenance.Repository is not null && _repository is not null) { return await ((ITensorArtifactReader)_repository).ReadMetadataAsync(artifact with { Path = artifact.Provenance.Path }, read, cancellationToken).ConfigureAwait(false); }
            if (artifact.DownloadUri.IsFile)
            {
                await using var file = new FileStream(artifact.DownloadUri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.RandomAccess);
                // An offset past the end, or a size that differs from the one recorded at
                // discovery, means the file changed.
                if (read.Offset > file.Length || (artifact.Length is { } known && known != file.Length)) { throw new TensorSourceException(TensorSourceState.Unverified, "source-changed", "The artifact size changed after discovery."); }
                file.Position = read.Offset;
                // The read is clipped at end of file: a 100-byte file read at offset 90 for 64
                // bytes yields 10 bytes. The int cast holds because length is at most 16 MiB.
                var content = new byte[(int)Math.Min(read.Length, file.Length - read.Offset)];
                await file.ReadExactlyAsync(content, cancellationToken).ConfigureAwait(false);
                // A complete read must capture the whole file; a 5 MiB file read with a 4 MiB
                // length fails here.
                if (read.Kind == TensorMetadataReadKind.CompleteMetadataFile && content.Length != file.Length) { throw new TensorSourceException(TensorSourceState.Unverified, "metadata-size", "The metadata file exceeds its inspection bound."); }
                return new TensorSourceResult<TensorMetadataContent>(TensorSourceState.Available, new TensorMetadataContent(content, read.Offset, file.Length));
            }
            // The range end is inclusive, so offset 0 and length 1024 request bytes 0-1023.
            using var response = await _http.GetAsync(artifact.DownloadUri, cancellationToken, new System.Net.Http.Headers.RangeHeaderValue(read.Offset, read.Offset + read.Length - 1)).ConfigureAwait(false);
            var range = response.Content.Headers.ContentRange;
            // A plain 200 response is acceptable only for complete-file reads, where the body is
            // taken as the whole resource.
            bool wholeResource = response.StatusCode == System.Net.HttpStatusCode.OK && read.Kind == TensorMetadataReadKind.CompleteMetadataFile;
            // Any content encoding is rejected, as is a declared length over the request. Partial
            // responses must use byte units, start at the offset, end inside the request and
            // report a total length beyond the end.
            if (response.Content.Headers.ContentEncoding.Count > 0 || response.Content.Headers.ContentLength > read.Length ||
                (!wholeResource && (response.StatusCode != System.Net.HttpStatusCode.PartialContent || range?.Unit != "bytes" || range.From != read.Offset || range.To is null || range.To < range.From || range.To >= read.Offset + read.Length || range.Length is null || range.Length <= range.To)))
            { throw new TensorSourceException(TensorSourceState.Unverified, "metadata-range", "The source did not honor the bounded metadata request. Explicit import is available."); }
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // One spare byte lets an oversized body show up as n > length instead of being
            // silently truncated.
            var bytes = new byte[checked((int)read.Length + 1)]; int n = 0;
            while (n < bytes.Length && await stream.ReadAsync(bytes.AsMemory(n), cancellationToken).ConfigureAwait(false) is var m && m != 0) { n += m; }
            // Without a Content-Range, the resource length is simply what was read.
            long resourceLength = wholeResource ? n : checked((long)range!.Length);
            // The byte count must equal the reported range span, and for complete reads the whole
            // resource.
            if (n > read.Length || (!wholeResource && range!.To - range.From + 1 != n) || artifact.Length is { } expected && expected != resourceLength || read.Kind == TensorMetadataReadKind.CompleteMetadataFile && n != resourceLength) { throw new TensorSourceException(TensorSourceState.Unverified, "metadata-length", "The source returned inconsistent or incomplete metadata."); }
            return new TensorSourceResult<TensorMetadataContent>(TensorSourceState.Available, new TensorMetadataContent(bytes.AsMemory(0, n), read.Offset, resourceLength));
        }
        catch (TensorSourceException e) { return new TensorSourceResult<TensorMetadataContent>(e.State, null, [new TensorSourceIssue(e.Code, e.Message)]); }
        catch (UnauthorizedAccessException) { return new TensorSourceResult<TensorMetadataContent>(TensorSourceState.AccessDenied, null, [new TensorSourceIssue("source-access", "The host does not have access to this location.")]); }
        catch (FileNotFoundException) { return new TensorSourceResult<TensorMetadataContent>(TensorSourceState.NotFound, null, [new TensorSourceIssue("source-missing", "The selected artifact is missing.")]); }
        catch (ArgumentException e) { return new TensorSourceResult<TensorMetadataContent>(TensorSourceState.InvalidRequest, null, [new TensorSourceIssue("source-input", "The artifact location or inspection range is invalid: " + e.Message)]); }
        catch (IOException e) { return new TensorSourceResult<TensorMetadataContent>(TensorSourceState.Unverified, null, [new TensorSourceIssue("source-read", "The artifact could not be inspected: " + e.Message)]); }
    }
}
