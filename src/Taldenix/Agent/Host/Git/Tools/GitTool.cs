/*
 * Runs one Git command for an agent tool call and keeps the folders it starts in or names inside
 * the session's root directories. ExecuteAsync validates the input and resolves the start folder.
 * It then uses FolderOptions to find the global -C, --git-dir and --work-tree options. In a copy
 * of the arguments it replaces each of their values with a path that FolderAsync has resolved and
 * checked for containment. The rewritten command runs through GitCommandLine with a timeout and an
 * output cap, and Report turns the exit status and captured streams into the tool result.
 * Diagnosed returns early on any invalid input or denied folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
namespace Taldenix.Agent.Host.Git.Tools;
/// <summary>
/// The implementation is held only so that each result builder can be given it.
/// </summary>
internal sealed class GitTool(ToolImplementation implementation) : IAgentToolHandler
{
  public const string ToolId = "git";
  public const string GroupName = "Git";
  /// <summary>
  /// Timeouts are in milliseconds: two minutes by default and ten at most, matching the schema
  /// maximum and the range check in ExecuteAsync.
  /// </summary>
  public const int DefaultTimeoutMs = 120_000;
  public const int MaxTimeoutMs = 600_000;
  /// <summary>
  /// This is 16 MiB, or 16,777,216 bytes, for captured output; Report adds a note when Git wrote
  /// more than was kept.
  /// </summary>
  public const int OutputLimit = 16 * 1024 * 1024;
  public static AgentToolDefinition Definition { get; } = new(ToolId, "Run one Git command in a repository inside this session's directories, as a terminal would. args holds the arguments that follow git, one per item; path is the folder Git starts in, default the working directory. -C, --git-dir and --work-tree must name places inside the session's directories. Git and every program it starts run in the session's sandbox. Standard input is closed and Git never waits: a command that needs an editor or a credential prompt fails at once, so give a message with -m or -F. timeout_ms stops a command that runs longer: default 120000, at most 600000. The result holds Git's output and exit code.", JsonElement.Parse("{ \"type\": \"object\", \"properties\": {\n  \"args\": { \"type\": \"array\", \"minItems\": 1, \"items\": { \"type\": \"string\" } },\n  \"path\": { \"type\": \"string\", \"minLength\": 1 },\n  \"timeout_ms\": { \"type\": \"integer\", \"minimum\": 1, \"maximum\": 600000 }\n}, \"required\": [\"args\"], \"additionalProperties\": false }"), null, ToolEffect.ReadWrite, false) { ReadOnlyCompatible = true, RequiresProcess = true, OutputKeep = ToolOutputKeep.Start };
  public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
  {
    var args = ToolInput.Array(input, "args", static value => value.GetString()); var target = ToolInput.String(input, "path");
    // The first non-null diagnostic wins, in the order args, path, timeout_ms, so a call reports
    // only one input problem.
    var timeout = ToolInput.Int(input, "timeout_ms", DefaultTimeoutMs); var problem = args.Diagnostic ?? target.Diagnostic ?? timeout.Diagnostic;
    if (problem is not null) return Diagnosed(context, target.Value, problem);
    // This rejects a missing or empty args list, which would leave Git with no command to run.
    if (args.Value is not { Count: > 0 }) return Diagnosed(context, target.Value, ToolErrors.InvalidInput("args", "must hold at least one argument"));
    if (timeout.Value is < 1 or > MaxTimeoutMs) return Diagnosed(context, target.Value, ToolErrors.InvalidInput("timeout_ms", "must be between 1 and 600000"));
    var snapshot = await context.Files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
    // Without path, Git starts in the snapshot's working directory and no check is made; a given
    // path goes through FolderAsync with no base folder.
    var dot = target.Present ? await FolderAsync(context, snapshot, "path", target.Value!, null, cancellationToken).ConfigureAwait(false) : (new CanonicalPath(snapshot.WorkingDirectory, null), null);
    if (dot.Item2 is not null) return Diagnosed(context, target.Value, dot.Item2);
    // command is a copy, so values can be replaced by index while args.Value keeps the text as
    // given for the joined-form test below.
    var folderOptions = FolderOptions(args.Value); var command = args.Value.ToArray(); var start = dot.Item1!.Path;
    // -C options are applied first and in order, each relative to the folder the previous one
    // reached. With path a and args -C b -C c, start ends at a/b/c and the two values become a/b
    // and a/b/c.
    foreach (var option in folderOptions.Where(static folder => folder.Option == "-C"))
    { var folder = await FolderAsync(context, snapshot, option.Option, option.Value, start, cancellationToken).ConfigureAwait(false); if (folder.Item2 is not null) return Diagnosed(context, target.Value, folder.Item2); start = folder.Item1!.Path; command[option.Index] = start; }
    // These options resolve against the folder left by all -C options. When the argument at the
    // index equals the value (separate form), only the value is replaced; a joined --git-dir=.git
    // is rebuilt as --git-dir= plus the resolved path.
    foreach (var option in folderOptions.Where(static folder => folder.Option != "-C"))
    { var folder = await FolderAsync(context, snapshot, option.Option, option.Value, start, cancellationToken).ConfigureAwait(false); if (folder.Item2 is not null) return Diagnosed(context, target.Value, folder.Item2); command[option.Index] = args.Value[option.Index] == option.Value ? folder.Item1!.Path : option.Option + "=" + folder.Item1!.Path; }
    // Git starts in the path folder rather than start, because the rewritten -C arguments already
    // carry resolved folders and Git applies them itself.
    var run = await GitCommandLine.RunAsync(new HostGitProcesses(context.Processes.StartAsync, null!), new GitCommandLineRequest(dot.Item1.Path, command!, TimeSpan.FromMilliseconds(timeout.Value!.Value), OutputLimit), cancellationToken).ConfigureAwait(false);
    // The result is labelled with path as given, or "." when path is absent.
    return Report(context, target.Value ?? ".", timeout.Value.Value, run);
  }
  /// <summary>
  /// Scans only the leading arguments that begin with "-" and stops at the first that doesn't,
  /// normally the subcommand. A separate form records the index of its value; a joined form records
  /// its own index and the text after "=" (prefix lengths 10 and 12). Options that take a value,
  /// such as -c, skip it so it isn't read as an option. For example, "-c a=b -C repo status" yields
  /// one entry (3, -C, repo). A trailing -C with no value adds nothing.
  /// </summary>
  internal static IReadOnlyList<GitFolderOption> FolderOptions(IReadOnlyList<string> arguments) { var found = new List<GitFolderOption>(); for (var index = 0; index < arguments.Count && arguments[index].StartsWith('-'); index++) { var option = arguments[index]; if (option is "-C" or "--git-dir" or "--work-tree") { if (++index < arguments.Count) found.Add(new(index, option, arguments[index])); } else if (option.StartsWith("--git-dir=", StringComparison.Ordinal)) found.Add(new(index, "--git-dir", option[10..])); else if (option.StartsWith("--work-tree=", StringComparison.Ordinal)) found.Add(new(index, "--work-tree", option[12..])); else if (option is "-c" or "--namespace" or "--config-env" or "--attr-source") index++; } return found; }
  /// <summary>
  /// Returns either a checked path or a diagnostic, never both.
  /// </summary>
  private static async Task<(CanonicalPath? Path, ToolDiagnostic? Problem)> FolderAsync(AgentToolExecutionContext context, FileScopeSnapshot snapshot, string field, string value, string? relativeTo, CancellationToken cancellationToken)
  {
    var resolved = await CanonicalPath.ResolveCheckedAsync(context, field, value, relativeTo, ToolEffect.Read, cancellationToken).ConfigureAwait(false); var (path, problem) = resolved;
    // On a denial, the path is rebuilt lexically from value and relativeTo, or else the working
    // directory. If that path lies outside every root, this tool's own outside-the-session message
    // replaces the generic denial.
    if (problem is not null) if (problem.Code is "denied" && Contained(Path.IsPathFullyQualified(value) ? Path.GetFullPath(value) : Path.GetFullPath(Path.Combine(relativeTo ?? snapshot.WorkingDirectory, value))) is false) return (null, Denied());
    // Even a path that resolved without a problem must lie within some snapshot root, or it is
    // denied as well.
    return problem is not null ? (null, problem) : Contained(path.Path) ? (path, null) : (null, Denied());
    bool Contained(string full) => snapshot.Roots.Any(root => PathContainment.IsWithin(full, root.Path));
    ToolDiagnostic Denied() => ToolErrors.Denied(value) with { Message = ToolText.Literal(value + " is outside this session's directories; Git did not run.") };
  }
  private AgentToolResult Report(AgentToolExecutionContext context, string target, int timeoutMs, GitCommandLineResult run)
  {
    // elided is true when Git wrote more bytes than stdout and stderr kept together; for example,
    // 20,000,000 written against 16,777,216 kept.
    var result = new ToolResultBuilder(implementation, context.AvailableTools, target, 32 * 1024); var elided = run.OutputBytes > run.Output.Length + run.Errors.Length;
    result.Data["exitCode"] = run.Exit.ExitCode; result.Data["exitDetail"] = run.Exit.Diagnostic; result.Data["timedOut"] = run.TimedOut; result.Data["outputBytes"] = run.OutputBytes; result.Data["outputLimitExceeded"] = elided;
    string? failure = null;
    // The timeout is checked first, so a stopped command reports cancelled whatever exit code it
    // has.
    if (run.TimedOut) { result.Diagnostic = ToolErrors.Cancelled(); failure = string.Create(CultureInfo.InvariantCulture, $"The command did not finish within {timeoutMs} ms and was stopped."); }
    else if (run.Exit.ExitCode is not { } status) { result.Status = ToolStatus.Failed; failure = "The command sandbox returned no exit code" + (run.Exit.Diagnostic is { Length: >0 } detail ? ": " + detail.TrimEnd('.') : string.Empty) + "."; }
    else if (status is not 0) { result.Status = ToolStatus.Failed; failure = string.Create(CultureInfo.InvariantCulture, $"Exit code {status}."); }
    // Both streams are decoded as UTF-8 and lose trailing line breaks, so the text never ends in
    // empty lines.
    var output = Encoding.UTF8.GetString(run.Output).TrimEnd('\r', '\n'); var errors = Encoding.UTF8.GetString(run.Errors).TrimEnd('\r', '\n');
    // Lines go in the order failure, then stdout, then stderr.
    if (failure is not null) result.AddLine(failure); if (output.Length > 0) result.AddLine(output); if (errors.Length > 0) result.AddLine(errors);
    // A successful run that printed nothing still gets a line.
    if (failure is null && output.Length == 0 && errors.Length == 0) result.AddLine("Finished with no output.");
    if (elided) result.AddLine(string.Create(CultureInfo.InvariantCulture, $"Git wrote {run.OutputBytes} bytes; only the first {ByteSize.Format(OutputLimit)} were kept."));
    return result.Build();
  }
  /// <summary>
  /// Builds a result that carries only the diagnostic; target is the raw path input and may be
  /// null.
  /// </summary>
  private AgentToolResult Diagnosed(AgentToolExecutionContext context, string? target, ToolDiagnostic problem) => new ToolResultBuilder(implementation, context.AvailableTools, target, 32 * 1024) { Diagnostic = problem }.Build();
  }
