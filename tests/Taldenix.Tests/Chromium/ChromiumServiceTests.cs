using System.Collections.Concurrent;
using System.Diagnostics;
using Taldenix.Chromium.Client;
using Taldenix.Chromium.Contracts;
using Taldenix.Tests.LocalServices;
using Xunit;

namespace Taldenix.Tests.Chromium;

public sealed class ChromiumServiceTests
{
    /// <summary>
    /// The service is installed beside the client and started by it, then one page runs its whole
    /// life on the engine stand-in: created, navigated (the address and a frame come back), resized,
    /// given input, asked to evaluate (the stand-in's DevTools error comes back), closed.
    /// </summary>
    [Fact]
    public async Task ClientStartsTheServiceAndDrivesAPage()
    {
        using var scope = new ServiceScope();
        var platform = new Taldenix.LocalServices.Platform.Linux.ServicePlatform();
        // The service is installed under the scope's plugin folder. Disposing the client at the
        // end of the test stops it.
        await using var client = await ChromiumClientRuntime.ConnectAsync(platform, Path.Combine(scope.Root, "plugin"), CancellationToken.None);
        var events = new BlockingCollection<ChromiumEvent>();
        // Events arrive on the client's own threads, so the handler only queues them and Next
        // consumes them in order.
        client.EventReceived += (_, value) => events.Add(value);

        Assert.Equal("0.0.0.0-stand-in", await client.InitializeAsync(Path.Combine(scope.Root, "cache")));
        var framePath = Path.Combine(scope.Root, "frame");
        // The frame file is created for an 80×40 view at scale 2. The frame size and the width and
        // height read back are in device pixels: 80×2 = 160 by 40×2 = 80.
        using var frame = FrameFile.Create(framePath, 80, 40, 2);
        var id = await client.CreateAsync(new CreateBrowser("owner", 80, 40, 2, framePath));

        await client.SendAsync(new NavigateBrowser(id, "http://127.0.0.1:9/page"));
        Next<BrowserAddress>(events, id, address => address.Address == "http://127.0.0.1:9/page");
        var painted = Next<BrowserFrame>(events, id, _ => true);
        Assert.Equal((160, 80), (painted.Width, painted.Height));
        var pixels = Array.Empty<byte>();
        // TryRead fills pixels through the ref argument, resizing it from empty, and reports the
        // sequence number of the frame it read, which must match the BrowserFrame event.
        Assert.True(frame.TryRead(ref pixels, out var width, out var height, out var sequence));
        Assert.Equal((160, 80, painted.Sequence), (width, height, sequence));
        Assert.All(pixels, value => Assert.Equal(0xFF, value));

        // At scale 1 the new frame is exactly 50×20, with no scaling.
        await client.SendAsync(new ResizeBrowser(id, 50, 20, 1, framePath));
        var resized = Next<BrowserFrame>(events, id, _ => true);
        Assert.Equal((50, 20), (resized.Width, resized.Height));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.CaptureAsync(id));

        await client.SendAsync(new MouseBrowser(id, "down", 3, 4));
        await client.SendAsync(new KeyBrowser(id, "char", 65, Character: 97));
        await client.SendAsync(new TextBrowser(id, "text"));
        await client.SendAsync(new FocusBrowser(id, true));
        // An unknown mouse event kind such as "pinch" is rejected by the client with an exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(new MouseBrowser(id, "pinch", 0, 0)));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.EvaluateAsync(id, "1 + 1"));
        Assert.Contains("Runtime.evaluate", error.Message);
        // A file: address is refused, not navigated.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(new NavigateBrowser(id, "file:///etc/passwd")));

        await client.SendAsync(new CloseBrowser(id));
        // Once the page is closed its id is no longer accepted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(new FocusBrowser(id, true)));
        await client.ShutdownAsync();
    }

    [Fact]
    public async Task ServiceProgramRefusesAnIncompleteArgumentList()
    {
        var program = Path.Combine(AppContext.BaseDirectory, "service", "payload", "Taldenix.Chromium.Service");
        // The program is given a value for --family but not the rest of the arguments it needs,
        // and it must exit with code 2.
        using var process = Process.Start(new ProcessStartInfo(program, ["--taldenix-sandbox-info=1", "--family", "Browser"]))!;
        await process.WaitForExitAsync();
        Assert.Equal(2, process.ExitCode);
    }

    private static T Next<T>(BlockingCollection<ChromiumEvent> events, Guid id, Func<T, bool> wanted) where T : ChromiumEvent
    {
        // Each TryTake waits at most 10 seconds. An event of another type, browser or content is
        // thrown away, so the caller has to ask for events in the order the service sends them.
        while (events.TryTake(out var value, TimeSpan.FromSeconds(10)))
        {
            if (value is T found && found.BrowserId == id && wanted(found)) return found;
        }
        throw new TimeoutException(typeof(T).Name + " did not arrive.");
    }
}
