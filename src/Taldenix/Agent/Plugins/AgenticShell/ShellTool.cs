using System.Diagnostics;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.AgenticShell;

/// <summary>Runs a command in the conversation's working directory through the host's process
/// access, and reports its exit code and the tail of its output.</summary>
internal sealed class ShellTool(global::Taldenix.Agent.Host.AgenticTools.Common.ToolImplementation implementation, ICommandShell shell) : IAgentToolHandler
{
  /// <summary>This tool's published identifier.</summary>
  public const string ToolId = "shell";

  /// <summary>The limit when a request gives none.</summary>
  public const int DefaultTimeoutMs = 120_000;

  /// <summary>The longest a request may ask for.</summary>
  public const int MaxTimeoutMs = 600_000;

  /// <summary>What of the output the result keeps, counted in characters.</summary>
  public const int MaxOutputChars = 30_000;

  /// <summary>The definition, built without a host: the model is shown the same words the real
  /// shell will have when the host arrives.</summary>
  public static AgentToolDefinition Definition(ICommandShell commandShell)
  {
    // The figures in this text repeat MaxOutputChars, DefaultTimeoutMs and MaxTimeoutMs and must
    // be changed with them.
    string description =
      $"Run one {commandShell.Name} command in the working directory. {commandShell.Instructions} Standard input is closed. " +
      "Standard output and standard error are combined by line, and the last 30,000 characters are kept. " +
      "timeout_ms stops a command that runs longer: default 120000, at most 600000. No process outlives the call.";

    var schema = new JsonObject
    {
      ["type"] = "object",
      ["properties"] = new JsonObject
      {
        ["command"] = new JsonObject { ["type"] = "string", ["minLength"] = 1 },
        ["timeout_ms"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = MaxTimeoutMs },
      },
      ["required"] = new JsonArray("command"),
      ["additionalProperties"] = false,
    };

    return new AgentToolDefinition(
      ToolId,
      description,
      JsonNodes.ToElement(schema),
      null,
      ToolEffect.AskOnce,
      false,
      new PrimaryInputDeclaration(PrimaryInputKind.Raw, "/command"))
    {
      ReadOnlyCompatible = true,
      OutputKeep = ToolOutputKeep.New,
      RequiresProcess = true,
    };
  }

  /// <inheritdoc/>
  public async ValueTask<AgentToolResult> ExecuteAsync(
    JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(context);

    if (ToolInputRules.RejectNul(input) is { } invalid)
      return Diagnosed(context, "request", invalid);

    string command = input.GetProperty("command").GetString()!;
    int timeoutMs = input.TryGetProperty("timeout_ms", out var t)
      ? (int)t.GetDouble()
      : DefaultTimeoutMs;
    var clock = Stopwatch.StartNew();

    string? directory;
    IReadOnlyList<string> commandLine;
    IProcessSession process;
    try
    {
      // A snapshot is taken per call, so the working directory is read at execution time, not when
      // the definition was built.
      directory = (await context.Files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).WorkingDirectory;
      if (directory == null)
      {
        return Diagnosed(context, command, ToolErrors.IoFailure(command,
          "this conversation has no working directory"));
      }
      commandLine = shell.CommandLine(command);

      // The first element of the shell's command line is the program and the rest are its
      // arguments, in order.
      process = await context.Processes.StartAsync(new ProcessStartRequest(
        commandLine[0],
        [.. commandLine.Skip(1)],
        directory), cancellationToken).ConfigureAwait(false);
    }
    catch (ToolOperationDeniedException)
    {
      return Diagnosed(context, command, ToolErrors.Denied(command));
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      // A call cancelled while the access was still being granted is one the host cancelled.
      return Report(context, command, timeoutMs, new ShellRun(null, false, string.Empty, false, clock.ElapsedMilliseconds));
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
        or InvalidOperationException or ArgumentException or NotSupportedException
        or Win32Exception)
    {
      return Diagnosed(context, command, ToolErrors.IoFailure(command, ex.Message));
    }
    // From here the session is owned by this call and is disposed on every return below, including
    // the early one for missing streams.
    await using var owned = process.ConfigureAwait(false);

    if (process.StandardOutput is not { } output || process.StandardError is not { } errors)
    {
      return Diagnosed(context, command, ToolErrors.IoFailure(command,
        "the host did not provide the command's output streams"));
    }

    try
    {
      ShellRun run = await RunAsync(process, output, errors, timeoutMs, clock, cancellationToken)
        .ConfigureAwait(false);
      return Report(context, command, timeoutMs, run);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
        or InvalidOperationException or NotSupportedException)
    {
      return Diagnosed(context, command, ToolErrors.IoFailure(command, ex.Message));
    }
  }

  /// <summary>Reads both streams as they come, closes the command's input, and waits for the exit
  /// or the deadline.</summary>
  private static async Task<ShellRun> RunAsync(
    IProcessSession process, Stream output, Stream errors, int timeoutMs, Stopwatch clock, CancellationToken cancellationToken)
  {
    var tail = new OutputTail(MaxOutputChars);
    // Both readers start before the wait and feed one shared tail, so a command that fills either
    // pipe never stalls on it, and the two streams' lines interleave in arrival order.
    Task standardOutput = tail.ReadAsync(output);
    Task standardError = tail.ReadAsync(errors);

    // The command is given no input: an interactive client that asks for a line sees end of input.
    process.StandardInput?.Dispose();

    // The deadline is counted from here, after the start, while the reported duration uses the
    // clock started before the working directory was fetched, so it also covers the start.
    using var timeout = new CancellationTokenSource(timeoutMs);
    using var stopped = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
    ProcessExit? exit = null;
    try
    {
      exit = await process.WaitForExitAsync(stopped.Token).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (stopped.IsCancellationRequested)
    {
      // No process outlives the call, whatever ended it.
      await process.ForceStopAsync(CancellationToken.None).ConfigureAwait(false);
      // Waiting after the forced stop lets the process finish going away, so its pipes reach end
      // of stream and the readers awaited below can complete.
      await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
    }
    long durationMs = clock.ElapsedMilliseconds;

    // The pipes reach end of stream once the process is gone.
    await Task.WhenAll(standardOutput, standardError).ConfigureAwait(false);

    (string text, bool truncated) = tail.Read();
    // TimedOut is set only when no exit was seen and the host did not cancel the call, so a
    // timeout that coincides with the host's cancellation is reported as an interruption, not a
    // timeout.
    return new ShellRun(exit, exit is null && !cancellationToken.IsCancellationRequested, text, truncated, durationMs);
  }

  private AgentToolResult Report(
    AgentToolExecutionContext context, string target, int timeoutMs, ShellRun run)
  {
    var result = new ToolResultBuilder(implementation, context.AvailableTools, target)
    {
      Data = { ["exitCode"] = run.Exit?.ExitCode, ["exitDetail"] = run.Exit?.Diagnostic, ["timedOut"] = run.TimedOut,
        ["output"] = run.Output, ["outputTruncated"] = run.OutputTruncated, ["durationMs"] = run.DurationMs },
    };

    string? message = null;
    if (run.Exit is null)
    {
      result.Diagnostic = ToolErrors.Cancelled();
      // With no exit, the message tells a timeout from a host interruption. Both carry the same
      // Cancelled diagnostic.
      message = !run.TimedOut
        ? "The command was interrupted."
        : FormattableString.Invariant($"The command did not finish within {timeoutMs} ms and was stopped.");
    }
    else
    {
      // a command that could not be started is not a command that ran: not-run, with an exit code
      // its own 127 could never be mistaken for.
      if (run.Exit.ExitCode is not int code)
      {
        result.Status = ToolStatus.Failed;
        message = "The command sandbox returned no exit code" +
          (run.Exit.Diagnostic is { Length: > 0 } d ? ": " + d.TrimEnd('.') : string.Empty) + ".";
      }
      else if (code != 0)
      {
        // A non-zero exit also reports Failed, with the code kept in Data and named in the
        // message.
        result.Status = ToolStatus.Failed;
        message = FormattableString.Invariant($"Exit code {code}.");
      }
    }

    // the tail's header explains the start of the text; when none came there is no truncation to
    // say
    string text = run.OutputTruncated
      ? FormattableString.Invariant($"… earlier output dropped, keeping the last {MaxOutputChars} characters …\n{run.Output}")
      : run.Output;
    if (message is not null)
      result.AddLine(message);
    // Output follows the status message. The no-output line appears only when there is neither
    // output nor a message.
    if (text.Length > 0)
      result.AddLine(text);
    else if (message is null)
      result.AddLine("Finished with no output.");

    return result.Build();
  }

  private AgentToolResult Diagnosed(AgentToolExecutionContext context, string target, ToolDiagnostic problem) =>
    new ToolResultBuilder(implementation, context.AvailableTools, target) { Diagnostic = problem }.Build();

  private sealed record ShellRun(ProcessExit? Exit, bool TimedOut, string Output, bool OutputTruncated, long DurationMs);
}

/// <summary>Reads a stream line by line, keeping the last lines inside a character limit. The
/// window takes whole lines from the start until the text fits, keeping at least one.</summary>
internal sealed class OutputTail(int limit)
{
  private readonly Lock gate = new();
  private readonly Queue<string> lines = new();
  private int characters;
  private bool dropped;

  /// <summary>Reads every line to the end, keeping the last.</summary>
  public async Task ReadAsync(Stream stream)
  {
    // leaveOpen keeps the stream alive after the reader, because the process session owns it.
    using var reader = new StreamReader(stream, encoding: null, detectEncodingFromByteOrderMarks: true,
      bufferSize: -1, leaveOpen: true);
    while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
      Add(line);
  }

  /// <summary>Keeps a line, joined to the rest by one line feed. The window is a character bound,
  /// so a single line at least is kept however long it is.</summary>
  public void Add(string line)
  {
    lock (gate)
    {
      lines.Enqueue(line);
      // Each line is counted with one joining line feed, so the joined text is one character
      // shorter than the count.
      characters += line.Length + 1;
      // At least one line always stays. With a limit of 10, "abcd" and "efgh" count 5 each and fit
      // exactly at 10; adding "ij" makes 13, so "abcd" is dropped, leaving 8.
      while (characters > limit && lines.Count > 1)
      {
        characters -= lines.Dequeue().Length + 1;
        dropped = true;
      }
    }
  }

  /// <summary>What the window holds, and whether text fell out of it.</summary>
  public (string Text, bool Truncated) Read()
  {
    lock (gate)
    {
      // trailing line feeds stay out: each chunk the host delivers ends with one, and they are
      // what made an empty output look non-empty
      var text = string.Join('\n', lines).TrimEnd();
      bool truncated = dropped;
      if (text.Length > limit)
      {
        // Only a single kept line can exceed the limit here; its last limit characters are kept
        // and the result is marked truncated.
        text = text[^limit..];
        truncated = true;
      }
      return (text, truncated);
    }
  }
}
