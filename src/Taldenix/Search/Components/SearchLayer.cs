/*
 * Stacks the main content under two hidden overlay backdrops: one hosts an editor sheet, the other
 * a confirmation dialog drawn above it. Open shows the editor and stores a close callback.
 * Clicking the bare editor backdrop or pressing Escape invokes that callback rather than hiding
 * anything, so the caller decides when to call Close. ConfirmAsync returns a task that completes
 * when either dialog button is clicked.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;

namespace Taldenix.Search.Components;

public sealed class SearchLayer : Panel
{
    private readonly Border editorBackdrop = new() { IsVisible = false };
    private readonly Border confirmBackdrop = new() { IsVisible = false };
    private Func<Task>? requestClose;

    public SearchLayer(Control content)
    {
        editorBackdrop.Classes.Add("search-backdrop");
        confirmBackdrop.Classes.Add("search-backdrop");
        editorBackdrop.PointerPressed += (_, args) =>
        {
            // Only presses on the backdrop itself request a close, not ones that start inside the
            // sheet it contains.
            if (args.Source == editorBackdrop)
            {
                RequestClose();
            }
        };
        // Tunnel routing lets this handler see Escape before the focused editor control does.
        AddHandler(InputElement.KeyDownEvent, (_, args) =>
        {
            // Escape is ignored while a confirmation is showing, so it cannot close the editor
            // behind the dialog.
            if (args.Key != Key.Escape || !editorBackdrop.IsVisible || confirmBackdrop.IsVisible)
            {
                return;
            }

            args.Handled = true;
            RequestClose();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Children.Add(content);
        // Add order sets stacking: the confirm backdrop, added last, draws above the editor.
        Children.Add(editorBackdrop);
        Children.Add(confirmBackdrop);
    }

    public bool IsOpen => editorBackdrop.IsVisible;

    public void Open(Control editor, Func<Task> close)
    {
        var sheet = new Border { Child = new ScrollViewer { Content = editor } };
        sheet.Classes.Add("search-sheet");
        editorBackdrop.Child = sheet;
        editorBackdrop.IsVisible = true;
        requestClose = close;
    }

    public void Close()
    {
        editorBackdrop.IsVisible = false;
        editorBackdrop.Child = null;
        requestClose = null;
    }

    public Task<bool> ConfirmAsync(string title, string message, string action)
    {
        // The task stays pending until one button is clicked. Both buttons hide the dialog, so
        // only one result is ever set.
        var answer = new TaskCompletionSource<bool>();
        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("outline");
        cancel.Click += (_, _) =>
        {
            confirmBackdrop.IsVisible = false;
            confirmBackdrop.Child = null;
            answer.TrySetResult(false);
        };
        var accept = new Button { Content = action };
        accept.Classes.Add("destructive");
        accept.Click += (_, _) =>
        {
            confirmBackdrop.IsVisible = false;
            confirmBackdrop.Child = null;
            answer.TrySetResult(true);
        };
        var buttons = new StackPanel { Children = { cancel, accept } };
        buttons.Classes.Add("search-actions");
        var dialog = new TextBlock { Text = title };
        dialog.Classes.Add("search-heading");
        var prompt = new TextBlock { Text = message };
        prompt.Classes.Add("search-note");
        var content = new StackPanel { Spacing = 8, Children = { dialog, prompt, buttons } };
        var sheet = new Border { Child = content };
        sheet.Classes.Add("search-sheet");
        sheet.Classes.Add("confirm");
        confirmBackdrop.Child = sheet;
        confirmBackdrop.IsVisible = true;

        return answer.Task;
    }

    private void RequestClose()
    {
        // The returned task is not awaited. This does nothing when no editor is open.
        requestClose?.Invoke();
    }
}
