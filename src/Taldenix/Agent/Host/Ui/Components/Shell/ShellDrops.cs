using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Taldenix.Agent.Host.Ui.Components.Chat;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>
/// Files dropped anywhere on the conversation column attach to the selected session, as if dropped
/// on its composer.
/// </summary>
internal static class ShellDrops
{
    internal static void AttachCenter(Control center, ShellContext shell)
    {
        DragDrop.SetAllowDrop(center, true);
        center.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = Find(center) is { IsEnabled: true } && e.DataTransfer.Contains(DataFormat.File)
                ? DragDropEffects.Copy : DragDropEffects.None);
        center.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            // A drop on the composer itself is handled there.
            if (e.Handled || Find(center) is not { } composer) return;
            e.Handled = true;
            await composer.DropAsync(e.DataTransfer);
        });
    }

    private static Composer? Find(Control center) => center.GetVisualDescendants().OfType<Composer>().FirstOrDefault();
}
