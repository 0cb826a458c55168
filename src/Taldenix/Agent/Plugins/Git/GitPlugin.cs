/*
 * The plugin creates a runtime per plugin context that holds the Git workspace state. It then
 * exports a file-compare read service and registers the git panel and the git_diff tool. Other
 * code reaches the runtime through For using only the context. Stop disposes the registrations
 * first, then removes and disposes the runtime. GitStyles supplies the styles for selector items,
 * branch badges, kind labels coloured by change kind, and folder details.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Git.Contracts;

namespace Taldenix.Agent.Plugins.Git;

public sealed class GitPlugin : AgentPlugin
{
    /// <summary>
    /// The table holds each context weakly, so an entry does not keep its context alive.
    /// </summary>
    private static readonly ConditionalWeakTable<PluginContext, GitRuntime> Runtimes = new();
    private readonly List<IAsyncDisposable> registrations = [];

    /// <summary>
    /// Throws when OnLoad has not added a runtime for this context or Stop has already removed it.
    /// </summary>
    internal static GitRuntime For(PluginContext context) =>
        Runtimes.TryGetValue(context, out var runtime) ? runtime : throw new InvalidOperationException("Git is not running.");

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        var runtime = new GitRuntime(Context);
        // ConditionalWeakTable.Add throws if the context already has an entry, so OnLoad must not
        // run twice for one context without a Stop in between.
        Runtimes.Add(Context, runtime);
        Context.Services.Export<IRemoteGitFileReads>(
            "file.compare",
            new RemoteGitFileReads(Context.Files!, Context.Git!));
        // Each handle is kept so Stop can dispose it; registrations made before a failing await
        // stay in the list.
        registrations.Add(await Context.Ui!.RegisterAsync<GitPanel>("git", cancellationToken));
        registrations.Add(await Context.Tools!.RegisterAsync("git_diff", new GitDiffTool(Context), cancellationToken));
    }

    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // The panel and tool registrations are disposed before the workspace state they were
        // registered alongside.
        foreach (var registration in registrations)
            await registration.DisposeAsync();
        // Clearing the list means a second Stop disposes nothing twice.
        registrations.Clear();
        // When no runtime exists, TryGetValue makes this step do nothing.
        if (Runtimes.TryGetValue(Context, out var runtime))
        {
            Runtimes.Remove(Context);
            await runtime.DisposeAsync();
        }
    }
}

/// <summary>
/// Builds the workspace state once from the context's services; the null-forgiving operators assume
/// all of them are present, and disposal is passed through to that state.
/// </summary>
internal sealed class GitRuntime(PluginContext context) : IAsyncDisposable
{
    internal GitWorkspaceState State { get; } = new(
        context.Files!,
        context.Git!,
        context.Sessions!,
        context.Ui!,
        context.Notifications!,
        context.FolderPicker!,
        context.RightPanels!,
        context.Lifetime);

    public ValueTask DisposeAsync() => State.DisposeAsync();
}

internal sealed class GitStyles : Styles
{
    public GitStyles()
    {
        Add(new Style(selector => selector.OfType<ComboBoxItem>().Class("git-selector-item"))
        {
            Setters = { new Setter(Layoutable.MinWidthProperty, 300d) },
        });
        Add(new Style(selector => selector.OfType<ComboBoxItem>().Class("git-selector-header"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) },
        });
        Add(new Style(selector => selector.OfType<Border>().Class("git-branch"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, Resource("control-h-xs")),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 0)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Border.BackgroundProperty, Resource("raised.brush")),
                new Setter(Border.BorderBrushProperty, Resource("line.brush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            },
        });
        Add(new Style(selector => selector.OfType<TextBlock>().Class("git-kind"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 14d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
            },
        });
        // Adds one foreground colour per change kind; a label needs both the git-kind class and a
        // kind class such as added or deleted.
        foreach (var (kind, resource) in new[]
        {
            ("modified", "warn.brush"), ("added", "ok.brush"), ("deleted", "danger.brush"),
            ("conflicted", "danger.brush"), ("untracked", "muted.brush"), ("renamed", "accent.brush"),
        })
        {
            var k = kind;
            Add(new Style(selector => selector.OfType<TextBlock>().Class("git-kind").Class(k))
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, Resource(resource)) },
            });
        }
        Add(new Style(selector => selector.OfType<TextBlock>().Class("panel-detail").Class("folder"))
        {
            Setters = { new Setter(Layoutable.MaxWidthProperty, 170d) },
        });
    }

    /// <summary>
    /// Brushes and sizes are looked up as dynamic resources, so the styles follow changes to those
    /// resource values.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new(key);
}
