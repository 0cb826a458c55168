/*
 * Bundles what a viewer needs: the file, its decoded content, an optional target line and a
 * language hint.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.FileViewer.Contracts;

public sealed record ViewerContext(
    FileIdentity File,
    TextContent Content,
    int? TargetLine,
    string LanguageHint);
