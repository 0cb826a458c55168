using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.BuildTool.Contracts;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>The serialised shape of a <see cref="LogLine"/>, one per output line.</summary>
internal static class OutputLog
{
    /// <summary>The line as one newline terminated (LF) UTF-8 JSON record, its time
    /// rendered by <see cref="BuildRunStore.Time"/>.</summary>
    public static byte[] Encode(LogLine line)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // The writer is disposed before WrittenSpan is read, which flushes its last bytes into the
        // buffer.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("t", BuildRunStore.Time(line.Time));
            writer.WriteNumber("i", line.Step);
            writer.WriteString("c", line.Channel);
            writer.WriteString("s", line.Text);
            writer.WriteEndObject();
        }
        var span = buffer.WrittenSpan;
        var result = new byte[span.Length + 1];
        span.CopyTo(result);
        // Readers split records on this LF, so Encode never lets Utf8JsonWriter indent; its
        // default escaping keeps any newline inside the text from ending the record early.
        result[^1] = (byte)'\n';
        return result;
    }

    /// <summary>The lines of one log file, in write order; a torn or garbled line is
    /// skipped rather than failing the read.</summary>
    public static IReadOnlyList<LogLine> Read(string path)
    {
        var lines = new List<LogLine>();
        if (!File.Exists(path))
        {
            return lines;
        }
        // ReadWrite sharing lets a log be read while its run is still appending to it, so the last
        // line may be half written.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, new UTF8Encoding(false));
        while (reader.ReadLine() is { } text)
        {
            var parsed = Parse(text);
            if (parsed is not null)
            {
                lines.Add(parsed);
            }
        }
        return lines;
    }

    /// <summary>One record of a log file, or null when it is not a whole record.</summary>
    public static LogLine? Parse(string text)
    {
        try
        {
            // A record missing any field, or with a time that does not parse, counts as torn and
            // yields null, the same as malformed JSON.
            if (JsonNode.Parse(text) is JsonObject record
                && RunOutcome.Text(record["s"]) is { } content
                && RunOutcome.Text(record["c"]) is { } channel
                && RunOutcome.Number(record["i"]) is { } step
                && DateTimeOffset.TryParse(RunOutcome.Text(record["t"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time))
            {
                return new LogLine(time, step, channel, content);
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The errors and warnings of this log's process output.</summary>
    public static RunDiagnostics Diagnostics(IEnumerable<LogLine> lines)
        => Classify(lines, null);

    /// <summary>Every distinct diagnostic of this log's process output.</summary>
    public static IReadOnlyList<BuildError> AllDiagnostics(IEnumerable<LogLine> lines)
    {
        var all = new List<BuildError>();
        Classify(lines, all);
        return all;
    }

    /// <summary>Whether any line of this log's process output reports that no test
    /// matched.</summary>
    public static bool NoTestsMatched(IEnumerable<LogLine> lines)
        => lines.Any(line => line.Channel != "system" && DotnetOutputClassifier.Classify(line.Step, line.Text).NoTestsMatched);

    /// <summary>
    /// With keepAll null only the summary is built; otherwise every distinct diagnostic is also
    /// appended to it.
    /// </summary>
    private static RunDiagnostics Classify(IEnumerable<LogLine> lines, List<BuildError>? keepAll)
    {
        var collected = new RunDiagnostics();
        foreach (var line in lines)
        {
            // System lines are the tool's own notes rather than process output, so they never add
            // diagnostics.
            if (line.Channel == "system")
            {
                continue;
            }
            var diagnostic = DotnetOutputClassifier.Classify(line.Step, line.Text).Diagnostic;
            // A diagnostic enters keepAll only when collected accepts it as new, so a repeated
            // diagnostic is listed once, in first-seen order.
            if (diagnostic is not null && collected.Add(diagnostic))
            {
                keepAll?.Add(diagnostic);
            }
        }
        return collected;
    }
}
