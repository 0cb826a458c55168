using System.Diagnostics;
using Xunit;

namespace Taldenix.Tests.Tensor;

/// <summary>An engine entry that echoes its input to the protocol output and exits with 7.</summary>
public static class EchoEngineEntry
{
    public static async Task<int> RunAsync(Stream input, Stream protocolOutput, CancellationToken shutdown)
    {
        await input.CopyToAsync(protocolOutput, CancellationToken.None);
        await protocolOutput.FlushAsync(CancellationToken.None);
        return shutdown.IsCancellationRequested ? 7 : 1;
    }
}

/// <summary>An engine entry that fails.</summary>
public static class FailingEngineEntry
{
    public static Task<int> RunAsync(Stream input, Stream protocolOutput, CancellationToken shutdown) =>
        throw new InvalidOperationException("entry failed on purpose");
}

public sealed class EngineHostTests
{
    private static readonly string Tests = typeof(EngineHostTests).Assembly.Location;

    [Fact]
    public async Task RunsTheEntryOverItsProtocolStreamsAndReportsItsExit()
    {
        using Process host = Start(Tests, typeof(EchoEngineEntry).FullName!, "agentds-engine/1");
        await host.StandardInput.WriteAsync("engine/ping\n");
        host.StandardInput.Close();
        string echoed = await host.StandardOutput.ReadToEndAsync();
        await host.WaitForExitAsync();
        Assert.Equal("engine/ping\n", echoed);
        Assert.Equal(7, host.ExitCode);
    }

    [Fact]
    public async Task RefusesBadArgumentsAndEntriesWithItsExitCodes()
    {
        Assert.Equal(2, await ExitOf(Start("relative.dll", "Type", "agentds-engine/1")));
        Assert.Equal(2, await ExitOf(Start(Tests, typeof(EchoEngineEntry).FullName!, "agentds-engine/2")));
        Assert.Equal(3, await ExitOf(Start(Path.Combine(Path.GetTempPath(), "missing-engine.dll"), "Type", "agentds-engine/1")));
        Assert.Equal(3, await ExitOf(Start(Tests, "No.Such.Entry", "agentds-engine/1")));
        Assert.Equal(3, await ExitOf(Start(Tests, typeof(EngineHostTests).FullName!, "agentds-engine/1")));
        Assert.Equal(4, await ExitOf(Start(Tests, typeof(FailingEngineEntry).FullName!, "agentds-engine/1")));
    }

    private static async Task<int> ExitOf(Process process)
    {
        using (process)
        {
            process.StandardInput.Close();
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
    }

    private static Process Start(params string[] arguments)
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Taldenix.sln"))) root = Path.GetDirectoryName(root)!;
        string bin = Path.Combine(root, "build", "Taldenix.Agent.Host.EngineHost", "bin");
        string program = Directory.GetFiles(bin, "Taldenix.Agent.Host.EngineHost.dll", SearchOption.AllDirectories).Single();
        ProcessStartInfo start = new("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(program);
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }
}
