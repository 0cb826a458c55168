using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
namespace Taldenix.Agent.Plugins.DiagnosticLogs;
/// <summary>
/// The severity vocabulary of diagnostic events: the lowercase names
/// the tool reports and the thresholds a search may be given.
/// </summary>
internal static class LogLevels
{
    /// <summary>
    /// The lowercase name of a severity.
    /// </summary>
    /// <param name="level">The severity.</param>
    /// <returns>Its lowercase name.</returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// When the level is <see cref="LogLevel.None"/>, which nothing is
    /// ever logged at and this vocabulary has no name for.
    /// </exception>
    public static string Level(LogLevel level) => level switch
    {
        LogLevel.Trace => "verbose",
        LogLevel.Debug => "debug",
        LogLevel.Information => "information",
        LogLevel.Warning => "warning",
        LogLevel.Error => "error",
        LogLevel.Critical => "fatal",
        _ => throw new ArgumentOutOfRangeException(nameof(level),
            "LogLevel.None is neither accepted nor produced."),
    };
    /// <summary>
    /// The threshold a lowercase name stands for.
    /// </summary>
    /// <param name="name">The name, one of LevelNames.</param>
    /// <returns>Its threshold.</returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// When the name is not one of the level names.
    /// </exception>
    public static LogLevel LevelNamed(string name) => name switch
    {
        "verbose" => LogLevel.Trace,
        "debug" => LogLevel.Debug,
        "information" => LogLevel.Information,
        "warning" => LogLevel.Warning,
        "error" => LogLevel.Error,
        "fatal" => LogLevel.Critical,
        _ => throw new ArgumentOutOfRangeException(nameof(name), "The name is not one of the level names."),
    };
    /// <summary>
    /// Every level name, least severe first.
    /// </summary>
    public static IReadOnlyList<string> LevelNames { get; } =
        ["verbose", "debug", "information", "warning", "error", "fatal"];
}
