/*
 * Connects a caller to a locally installed Chromium broker service. ChromiumClientRuntime reads a
 * package manifest and assembly metadata from beside the assembly, installs the package through a
 * platform picked by operating system, and hands the resulting registration to a ServiceConnector.
 * ChromiumClient wraps the subscription that connector yields. It turns incoming named events with
 * JSON payloads into typed ChromiumEvent values, and turns each typed request into a
 * JSON-serialized operation whose reply is decoded or converted into an exception. Close
 * observation starts in the constructor, so Closed is raised when the subscription's Closed task
 * completes, unless disposal has already begun.
 */
namespace Taldenix.Chromium.Client;

using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Taldenix.Chromium.Contracts;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;

/// <summary>An owned, typed connection to Chromium.</summary>
public sealed class ChromiumClient : IAsyncDisposable
{
    /// <summary>
    /// All requests and events go through this one subscription; DisposeAsync disposes it.
    /// </summary>
    private readonly IServiceSubscription subscription;
    /// <summary>
    /// Set at the start of disposal so that a close caused by disposing is not reported through
    /// Closed and IsClosed reads true at once.
    /// </summary>
    private bool disposed;

    private ChromiumClient(IServiceSubscription subscription)
    {
        this.subscription = subscription;
        subscription.EventReceived += OnEvent;
        // Started without awaiting so the constructor returns immediately; the handler is attached
        // first so events arriving before close observation are not missed.
        _ = ObserveCloseAsync();
    }

    /// <summary>Installs and connects to the embedded broker package.</summary>
    public static Task<ChromiumClient> ConnectAsync(
        string pluginData,
        CancellationToken cancellationToken = default)
        => ChromiumClientRuntime.ConnectAsync(pluginData, cancellationToken);

    /// <summary>Installs the broker and stops without connecting.</summary>
    public static Task StopServiceAsync(
        string pluginData,
        CancellationToken cancellationToken = default)
        => ChromiumClientRuntime.StopServiceAsync(pluginData, cancellationToken);

    /// <summary>
    /// The callback given to the connector starts ObserveLaunchAsync for each launch observation it
    /// hands over, without awaiting, so connecting never waits on the service process exiting.
    /// </summary>
    public static async Task<ChromiumClient> ConnectAsync(
        IServicePlatform platform,
        ServiceRegistration registration,
        CancellationToken cancellationToken = default)
        => new(await new ServiceConnector(platform, registration, launch => { _ = ObserveLaunchAsync(launch); }).ConnectAsync(
            cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Runs unawaited, so every exception is caught and traced here rather than left unobserved; an
    /// exit code of 0 is treated as normal and logs nothing, while any other code is logged with
    /// its signal.
    /// </summary>
    private static async Task ObserveLaunchAsync(ServiceLaunchObservation launch)
    {
        try
        {
            var exit = await launch.Completion.ConfigureAwait(false);
            if (exit.ExitCode != 0)
                Trace.TraceError("The Chromium service exited: code {0}, signal {1}.", exit.ExitCode, exit.Signal);
        }
        catch (Exception exception)
        {
            Trace.TraceError("The Chromium service exit could not be observed. {0}", exception);
        }
    }

    /// <summary>Gets whether the subscription has closed.</summary>
    public bool IsClosed => disposed || subscription.Closed.IsCompleted;

    /// <summary>Raised for every Chromium event.</summary>
    public event EventHandler<ChromiumEvent>? EventReceived;
    /// <summary>Raised exactly once when the subscription closes.</summary>
    public event EventHandler? Closed;

    private async Task ObserveCloseAsync()
    {
        await subscription.Closed.ConfigureAwait(false);
        // A close that completes after DisposeAsync set the flag raises nothing.
        if (!disposed)
            Closed?.Invoke(this, EventArgs.Empty);
    }

    private void OnEvent(EventMessage message)
    {
        // Unknown event names map to null and are dropped, as is a payload that deserializes to
        // null, such as the JSON literal null; a malformed payload throws out of this handler
        // instead.
        ChromiumEvent? value = message.Event switch
        {
            "chromium.frame" => JsonSerializer.Deserialize<BrowserFrame>(message.Payload, ChromiumWire.Json),
            "chromium.address" => JsonSerializer.Deserialize<BrowserAddress>(message.Payload, ChromiumWire.Json),
            "chromium.cursor" => JsonSerializer.Deserialize<BrowserCursor>(message.Payload, ChromiumWire.Json),
            "chromium.stopped" => JsonSerializer.Deserialize<BrowserStopped>(message.Payload, ChromiumWire.Json),
            _ => null
        };
        if (value is not null)
            EventReceived?.Invoke(this, value);
    }

    /// <summary>Selects the runtime and process layout.</summary>
    public async Task<string> InitializeAsync(
        string root,
        CancellationToken cancellationToken = default)
        => (await CallAsync<ChromiumInitialized>(
            "chromium.initialize",
            new InitializeChromium(root),
            cancellationToken).ConfigureAwait(false)).CefVersion;

    /// <summary>Creates an embedded browser.</summary>
    public async Task<Guid> CreateAsync(
        CreateBrowser request,
        CancellationToken cancellationToken = default)
        => (await CallAsync<BrowserCreated>("chromium.create", request, cancellationToken).ConfigureAwait(false))
            .BrowserId;

    /// <summary>Sends one browser command.</summary>
    public async Task SendAsync(BrowserCommand command, CancellationToken cancellationToken = default)
        => await InvokeAsync(command.Operation, command, cancellationToken).ConfigureAwait(false);

    /// <summary>Requests host shutdown.</summary>
    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
        => await InvokeAsync(
            "chromium.shutdown",
            new { },
            cancellationToken).ConfigureAwait(false);

    /// <summary>Evaluates JavaScript in one browser.</summary>
    public async Task<string> EvaluateAsync(
        Guid browserId,
        string script,
        CancellationToken cancellationToken = default)
        => (await CallAsync<BrowserEvaluation>(
            "chromium.evaluate",
            new EvaluateBrowser(browserId, script),
            cancellationToken).ConfigureAwait(false)).Json;

    /// <summary>Captures the latest browser frame.</summary>
    public Task<byte[]> CaptureAsync(
        Guid browserId,
        CancellationToken cancellationToken = default)
        => InvokeAsync(
            "chromium.capture",
            new { BrowserId = browserId },
            cancellationToken);

    /// <summary>
    /// Decodes the raw reply bytes as T; a payload that yields null becomes an
    /// InvalidDataException, so callers can read properties of the result without null checks.
    /// </summary>
    private async Task<T> CallAsync<T>(
        string operation,
        object body,
        CancellationToken token)
    {
        var data = await InvokeAsync(operation, body, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(data, ChromiumWire.Json)
            ?? throw new InvalidDataException("The Chromium service returned no result.");
    }

    /// <summary>
    /// Common path for every operation: serialize, invoke, then map the result status to a body or
    /// an exception.
    /// </summary>
    private async Task<byte[]> InvokeAsync(
        string operation,
        object body,
        CancellationToken token)
    {
        // Serializing with body.GetType() rather than the static type object keeps every property
        // of anonymous bodies and of the concrete BrowserCommand subtype passed to SendAsync. The
        // stream is read-only and disposed once the call completes.
        using var request = new MemoryStream(
            JsonSerializer.SerializeToUtf8Bytes(
                body,
                body.GetType(),
                ChromiumWire.Json),
            writable: false);
        // Every operation, including create and shutdown, uses the same fixed 30000 value and the
        // Read request class.
        var result = await subscription.InvokeAsync(
            operation,
            request,
            30000,
            ServiceRequestClass.Read,
            token).ConfigureAwait(false);
        // Success without a body is an error; Cancelled becomes an OperationCanceledException tied
        // to the caller's token; any other status throws with the service's error message, or a
        // generic message when none is given.
        return result.Status switch
        {
            ServiceResultStatus.Success =>
                result.Body ?? throw new InvalidDataException(
                    "The Chromium service returned no body."),
            ServiceResultStatus.Cancelled =>
                throw new OperationCanceledException("The Chromium operation was cancelled.", token),
            _ => throw new InvalidOperationException(
                result.Error?.Message
                    ?? "The Chromium operation's outcome could not be confirmed.")
        };
    }

    /// <summary>Detaches the client while leaving the service alive.</summary>
    public async ValueTask DisposeAsync()
    {
        // The flag is set before disposing the subscription so ObserveCloseAsync sees it when the
        // Closed task completes during disposal, and unhooking first stops late events from
        // reaching EventReceived.
        disposed = true;
        subscription.EventReceived -= OnEvent;
        await subscription.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>Creates a macOS Chromium client from installed package metadata.</summary>
public static class ChromiumClientRuntime
{
    /// <summary>
    /// Uses the platform chosen by CreatePlatform for the current operating system.
    /// </summary>
    internal static Task<ChromiumClient> ConnectAsync(
        string pluginData,
        CancellationToken cancellationToken)
        => ConnectAsync(CreatePlatform(), pluginData, cancellationToken);

    internal static async Task<ChromiumClient> ConnectAsync(
        IServicePlatform platform,
        string pluginData,
        CancellationToken token)
    {
        // Installation happens on every connect; this path differs from StopServiceAsync in the
        // true passed to ServiceFolders.
        var registration = await InstallAsync(
            platform,
            new ServiceFolders(pluginData, null, true),
            token).ConfigureAwait(false);
        return await ChromiumClient.ConnectAsync(platform, registration, token).ConfigureAwait(false);
    }

    /// <summary>
    /// The package is installed first because stopping needs the registration that installation
    /// returns. An identity-mismatch protocol error is swallowed; every other exception, including
    /// cancellation, propagates.
    /// </summary>
    internal static async Task StopServiceAsync(string pluginData, CancellationToken token)
    {
        var platform = CreatePlatform();
        try
        {
            var registration = await InstallAsync(
                platform,
                new ServiceFolders(pluginData, null, false),
                token).ConfigureAwait(false);
            await new ServiceConnector(
                platform,
                registration,
                _ => { }).StopAsync(token).ConfigureAwait(false);
        }
        catch (ServiceProtocolException exception)
            when (exception.Code == ServiceErrorCode.IdentityMismatch)
        {
            // An identity mismatch leaves nothing to stop.
        }
    }

    private static async Task<ServiceRegistration> InstallAsync(
        IServicePlatform platform,
        ServiceFolders folders,
        CancellationToken token)
    {
        // Both the manifest and the payload directory are resolved relative to the directory
        // holding this assembly's file.
        var assembly = typeof(ChromiumClientRuntime).Assembly;
        var directory = Path.GetDirectoryName(assembly.Location)
            ?? throw new InvalidDataException(
                "The Chromium client has no physical location.");
        var manifestPath = Path.Combine(directory, "service", "manifest.json");
        // ToDictionary throws if two metadata attributes share a key, and keys are compared
        // ordinally, so casing must match exactly.
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(
            item => item.Key,
            item => item.Value,
            StringComparer.Ordinal);
        // The manifest's own BuildDigest is passed alongside the client build digest read from
        // assembly metadata.
        var manifest = ServicePackageManifest.Parse(await File.ReadAllBytesAsync(manifestPath, token).ConfigureAwait(false));
        return await platform.InstallAsync(new ServicePackageInstallation(
            ServiceFamily.Browser,
            Required("Chromium.LayoutId", metadata),
            Required("Chromium.ClientBuildDigest", metadata),
            Path.Combine(directory, "service", "payload"),
            manifest,
            manifest.BuildDigest(),
            folders), token).ConfigureAwait(false);
    }

    /// <summary>
    /// Anything that is neither Windows nor Linux falls through to the macOS platform.
    /// </summary>
    private static IServicePlatform CreatePlatform()
        => OperatingSystem.IsWindows() ? new Taldenix.LocalServices.Platform.Windows.ServicePlatform()
            : OperatingSystem.IsLinux() ? new Taldenix.LocalServices.Platform.Linux.ServicePlatform()
            : new Taldenix.LocalServices.Platform.MacOS.ServicePlatform();

    /// <summary>
    /// A key that is absent, or whose value is empty or whitespace, throws with the key in the
    /// message. For example, a blank Chromium.LayoutId fails before installation begins.
    /// </summary>
    private static string Required(
        string key,
        Dictionary<string, string> metadata)
        => metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new InvalidDataException("The Chromium client package is missing " + key + ".");
}
