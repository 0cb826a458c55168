/*
 * Builds the concrete engines, file-system access and service platform used by the search service.
 * Each call constructs a new instance, and no state is kept between calls. OperatingSystem.IsLinux
 * selects the Linux implementations; every other operating system gets the MacOS ones. The
 * Tesseract and Ffmpeg engines also receive a pack chosen by the current runtime identifier.
 */
namespace Taldenix.Search.Service;

using Taldenix.LocalServices;
using Taldenix.LocalServices.Platform.MacOS;
using Taldenix.Search.Platform;
using Taldenix.Search.Platform.MacOS;
using Taldenix.Search.Service.Processing;
using Taldenix.Search.Service.Processing.Engines.Ffmpeg;
using Taldenix.Search.Service.Processing.Engines.Tesseract;
using Taldenix.Search.Service.Processing.Formats;
using Taldenix.Search.Service.Sources;
using System.Runtime.InteropServices;
using Taldenix.Common.Git;
using Taldenix.Common.Pdf;
using Taldenix.Common.Pdf.Pdfium;

internal static class ServiceComposition
{
    #region Methods (7)

    // Internal Methods (7) 

    internal static Task<GitSourceReader> CreateGitSourceReaderAsync(
        string workingDirectory,
        CancellationToken token = default)
        => GitSourceReader.CreateAsync(new SystemGitProcessLauncher(), workingDirectory, token);
    /// <summary>
    /// The pack comes from RuntimeInformation.RuntimeIdentifier, such as "linux-x64", so the engine
    /// matches the running OS and architecture.
    /// </summary>
    internal static ITextRecognitionEngine CreateTextRecognition(string programFolder, string languageFolder)
        => new TesseractEngine(
            TesseractPacks.For(RuntimeInformation.RuntimeIdentifier),
            programFolder,
            languageFolder);
    /// <summary>
    /// The pack is chosen the same way, and the same file-system abstraction used for sources is
    /// passed through to the engine.
    /// </summary>
    internal static IMediaDecodingEngine CreateMediaDecoding(
        string folder,
        string scratchDirectory,
        ISourceFileSystem files)
        => new FfmpegEngine(
            FfmpegPacks.For(RuntimeInformation.RuntimeIdentifier),
            folder,
            scratchDirectory,
            files);
    /// <summary>
    /// Returns plain text, HTML and Office formats in that fixed order.
    /// </summary>
    internal static IReadOnlyList<IDocumentFormat> CreateDocumentFormats()
        => [
            new PlainTextFormat(), new AngleSharpHtmlFormat(),
            new OpenXmlOfficeFormat()];
    /// <summary>
    /// Any non-Linux system falls through to the MacOS implementation.
    /// </summary>
    internal static ISourceFileSystem CreateSourceFileSystem() =>
        OperatingSystem.IsLinux() ? new Taldenix.Search.Platform.SystemIO.LinuxSourceFileSystem() : new MacSourceFileSystem();
    /// <summary>
    /// Uses the same Linux-or-MacOS split as CreateSourceFileSystem.
    /// </summary>
    internal static IServicePlatform Create() =>
        OperatingSystem.IsLinux() ? new Taldenix.LocalServices.Platform.Linux.ServicePlatform() : new ServicePlatform();
    internal static IPdfEngine CreatePdfEngine() => new PdfiumEngine();
    #endregion Methods
}
