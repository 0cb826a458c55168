using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Common.UI.Errors;

/// <summary>A failure handed to the host. <c>Region</c> is a stable machine
/// key. The host decides whether any leave the device.</summary>
public sealed record UiFailure(string Region, string? Scope, Exception Error);

/// <summary>
/// A replaceable part of a surface. A fault while measuring its content, or
/// one reported from inside it, replaces the content with a failure card.
/// Failures are remembered per <see cref="Scope"/>: returning to a failed
/// scope shows its failure again, moving to another scope rebuilds.
/// </summary>
public sealed class UiRegion : ContentControl
{
    /// <summary>
    /// Stands in for a null scope so failures can be keyed in the dictionary, which rejects null
    /// keys.
    /// </summary>
    private static readonly object NoScope = new();

    public const string NoRegion = "none";

    private readonly Func<Control> build;
    private readonly string region;
    private object? scope;
    private bool failed;
    private readonly Dictionary<object, Exception> failedScopes = new();

    public UiRegion(string region, Func<Control> build)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(region);
        ArgumentNullException.ThrowIfNull(build);
        this.region = region;
        this.build = build;
        Classes.Add("ui-region");
        // Builds immediately, so the region has content before it is first measured.
        Reload();
    }

    /// <summary>The host supplies a sink for failures.</summary>
    public static Action<UiFailure>? Log { get; set; }

    /// <summary>
    /// Styled as a plain ContentControl, so templates apply without a style of its own.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ContentControl);

    /// <summary>The record this region currently shows.</summary>
    public object? Scope
    {
        get => scope;
        set
        {
            // Setting the same scope again keeps the current content, failed or not.
            if (Equals(scope, value)) return;
            scope = value;
            if (failedScopes.TryGetValue(CurrentScope, out var error))
            {
                ShowFailure(error);
                return;
            }
            // A healthy region keeps its content across scope changes; only a failed one rebuilds
            // for a new scope.
            if (failed) Rebuild();
        }
    }

    private object CurrentScope => scope ?? NoScope;

    /// <summary>Find the boundary that owns it, or report it with no region.</summary>
    public static void Report(Visual source, Exception error)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(error);
        if (source.FindAncestorOfType<UiRegion>(true) is { } owner)
            owner.Fail(error);
        else
            Log?.Invoke(new UiFailure(NoRegion, null, error));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        try { return base.MeasureOverride(availableSize); }
        catch (Exception error) when (!failed) { Fail(error); return default; }
    }

    private void Fail(Exception error)
    {
        // Recorded before logging, so a later return to this scope shows this failure again.
        failedScopes[CurrentScope] = error;
        Log?.Invoke(new UiFailure(region, scope?.ToString(), error));
        // Never rebuild inline: this may run inside measure.
        Dispatcher.UIThread.Post(() =>
        {
            // Checks again when the post runs: a reload or scope change in between means no card.
            if (failedScopes.TryGetValue(CurrentScope, out var current))
                ShowFailure(current);
        });
    }

    private void ShowFailure(Exception error)
    {
        failed = true;
        Content = new FailureView(string.Empty, "This area stopped working.",
            new (string, string)[]
            {
                ("Area", region),
                ("Exception", error.GetType().FullName ?? error.GetType().Name),
                ("Message", error.Message),
            },
            error.StackTrace,
            new Control[]
            {
                Forms.Button("Reload this area", "secondary", Reload)
            }, kind: "region-failure-card");
    }

    private void Reload()
    {
        // Forgets only the current scope's failure; other scopes stay failed.
        failedScopes.Remove(CurrentScope);
        Rebuild();
    }

    private void Rebuild()
    {
        failed = false;
        Content = build();
    }
}
