/*
 * Declares the records that describe one CLI process run: an invocation with executable,
 * arguments, optional standard input text and working directory, and a result with exit code,
 * captured output, error text and an optional standard input error.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

#pragma warning disable CA2000

internal sealed record AntigravityCliInvocation(
	string Executable,
	IReadOnlyList<string> Arguments,
	string? StandardInput,
	string WorkingDirectory);

internal sealed record AntigravityCliProcessResult(
	int ExitCode,
	string StandardOutput,
	string StandardError,
	string? StandardInputError = null);

/// <summary>
/// These are the two event shapes a run can produce: one line of output, or completion carrying the
/// final result.
/// </summary>
internal abstract record AntigravityCliProcessEvent;
internal sealed record AntigravityCliOutputLine(string Line) : AntigravityCliProcessEvent;
internal sealed record AntigravityCliProcessCompleted(AntigravityCliProcessResult Result) : AntigravityCliProcessEvent;
#pragma warning restore CA2000
