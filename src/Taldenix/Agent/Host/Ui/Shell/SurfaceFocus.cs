using Avalonia.Controls;
using Avalonia.Input;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>Keeps focus from crossing the document-entry boundary while an inactive domain is frozen.</summary>
public static class SurfaceFocus
{
    /// <summary>
    /// Refuses only automatic or programmatic focus inside <paramref name="container"/>.
    /// Direct user navigation remains available, matching the shell's ordinary focus paths.
    /// </summary>
    public static IDisposable Hold(Control container)
    {
        ArgumentNullException.ThrowIfNull(container);
        return new Holder(container);
    }

    private sealed class Holder : IDisposable
    {
        private readonly Control container;
        private bool released;

        internal Holder(Control container)
        {
            this.container = container;
            // Handles the bubbling GettingFocus event, so focus moving to the container or any
            // descendant passes through Refuse.
            container.AddHandler(
                InputElement.GettingFocusEvent,
                Refuse,
                Avalonia.Interactivity.RoutingStrategies.Bubble);
        }

        private static void Refuse(object? sender, FocusChangingEventArgs args)
        {
            // Automatic and programmatic focus may not enter the inactive side. Direct user
            // navigation remains available through the ordinary shell controls.
            if (args.NavigationMethod != NavigationMethod.Unspecified)
            {
                return;
            }
            args.TryCancel();
        }

        public void Dispose()
        {
            // Dispose may be called repeatedly; the handler is removed only once.
            if (this.released)
            {
                return;
            }
            this.released = true;
            this.container.RemoveHandler(InputElement.GettingFocusEvent, Refuse);
        }
    }
}
