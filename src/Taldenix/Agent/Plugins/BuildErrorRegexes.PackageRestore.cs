/*
 * Extracts the package name from a restore error that reports a package it cannot find.
 */
using System.Text.RegularExpressions;

namespace Taldenix.Agent.Plugins;

internal static partial class BuildErrorRegexes {
    /// <summary>
    /// The lazy name stops before an optional trailing period, so "Unable to find package Foo.Bar."
    /// captures "Foo.Bar".
    /// </summary>
    [GeneratedRegex(@"Unable to find package (?<name>\S+?)\.?(?:\s|$)", RegexOptions.CultureInvariant)]
    public static partial Regex MissingPackageRegex();
}
