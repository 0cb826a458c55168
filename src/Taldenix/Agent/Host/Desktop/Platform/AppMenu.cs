/*
 * Describes the application menu as data and turns it into actions and key gestures. Sections
 * lists each menu section in order, where each command carries a title and an optional shortcut
 * and null entries mark separators. Gesture converts a shortcut into an Avalonia KeyGesture built
 * on the command modifier the caller passes. RunEdit translates an edit command into an
 * EditCommand and runs it through EditRouting on the given window.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>
/// Key is a letter or ',' for Gesture; Shift adds Shift to the caller's command modifier.
/// </summary>
internal sealed record AppShortcut(char Key, bool Shift);

internal sealed record AppMenuCommand(AppCommand Command, string Title, AppShortcut? Shortcut);

/// <summary>A menu section; a <see langword="null" /> item stands for a separator.</summary>
internal sealed record AppMenuSection(string Title, IReadOnlyList<AppMenuCommand?> Items);

internal sealed record AppMenuHandlers(
    Action About,
    Action Settings,
    Action Quit,
    Func<bool> PreventClose,
    Func<bool> CanCloseWindow);

internal static class AppMenuDefinition
{
    internal const string ApplicationName = "Taldenix";

    internal static IReadOnlyList<AppMenuSection> Sections { get; } =
    [
        new(ApplicationName,
        [
            new(AppCommand.About, "About Taldenix", null),
            null,
            new(AppCommand.Settings, "Settings…", new AppShortcut(',', false)),
            null,
            new(AppCommand.Quit, $"Quit {ApplicationName}", new AppShortcut('q', false))
        ]),
        new("Edit",
        [
            new(AppCommand.Undo, "Undo", new AppShortcut('z', false)),
            new(AppCommand.Redo, "Redo", new AppShortcut('z', true)),
            null,
            new(AppCommand.Cut, "Cut", new AppShortcut('x', false)),
            new(AppCommand.Copy, "Copy", new AppShortcut('c', false)),
            new(AppCommand.Paste, "Paste", new AppShortcut('v', false)),
            new(AppCommand.Delete, "Delete", null),
            new(AppCommand.SelectAll, "Select All", new AppShortcut('a', false))
        ])
    ];

    internal static void RunEdit(Window window, AppCommand command)
    {
        // Only the seven edit commands map; About, Settings, Quit or any other value throws, so
        // those need their own handling.
        EditCommand edit = command switch
        {
            AppCommand.Undo => EditCommand.Undo,
            AppCommand.Redo => EditCommand.Redo,
            AppCommand.Cut => EditCommand.Cut,
            AppCommand.Copy => EditCommand.Copy,
            AppCommand.Paste => EditCommand.Paste,
            AppCommand.Delete => EditCommand.Delete,
            AppCommand.SelectAll => EditCommand.SelectAll,
            _ => throw new ArgumentOutOfRangeException(nameof(command))
        };
        EditRouting.Run(window, edit);
    }

    internal static KeyGesture? Gesture(AppShortcut? shortcut, KeyModifiers command)
    {
        if (shortcut is null)
            return null;

        // ',' maps to OemComma; letters are upper-cased to match Key member names, so 'z' parses
        // as Key.Z, while other characters would make Enum.Parse throw.
        Key key = shortcut.Key == ','
            ? Key.OemComma
            : Enum.Parse<Key>(char.ToUpperInvariant(shortcut.Key).ToString());
        // Redo's ('z', true) with Meta gives Z with Meta and Shift.
        return new KeyGesture(key, shortcut.Shift ? command | KeyModifiers.Shift : command);
    }
}

/// <summary>Whether the application has an app menu.</summary>
internal sealed record AppMenuPresence(bool HasAppMenu) : IAppMenuPresence;
