/*
 * Declares the immutable records for Claude CLI calls. These are a one-shot invocation carrying
 * its whole standard input, a session invocation that writes its input later, and the process
 * result.
 */
using System.Text.Json;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Microsoft.Extensions.Logging;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed record ClaudeCliInvocation(
    string Executable,
    IReadOnlyList<string> Arguments,
    string StandardInput,
    string WorkingDirectory)
{
    internal int? MaxOutputTokens { get; init; }
    /// <summary>
    /// Marked required, so every construction must set it in an initializer.
    /// </summary>
    internal required string AccountToken { get; init; }
}

internal sealed record ClaudeCliSessionInvocation(
    string Executable,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory)
{
    internal required string AccountToken { get; init; }
}

internal sealed record ClaudeCliProcessResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    string? StandardInputError = null);
