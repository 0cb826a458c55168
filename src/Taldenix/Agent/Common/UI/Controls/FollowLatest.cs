using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;

namespace Taldenix.Agent.Common.UI.Controls
{
    /// <summary>Keeps a <see cref="ScrollViewer"/> following the content it shows for as long as it is wanted.</summary>
    /// <remarks>
    /// A <see cref="ScrollViewer"/> offers no following and no pausing. <see cref="Locked"/> and
    /// <see cref="Scrolled"/> report what a person does to the pane.
    /// <para>
    /// An offset change with <see cref="moving"/> unset is taken as somebody's only while input is
    /// under way: a wheel turn, a key, a scroll gesture or a pressed pointer. Any other change in the
    /// pane's geometry moves the view back to the end for as long as it is following.
    /// </para>
    /// </remarks>
    public sealed class FollowLatest
    {
        /// <summary>The distance from the bottom that still reads as the latest, absorbing fractional offsets.</summary>
        private const double BottomTolerance = 1;

        private readonly ScrollViewer pane;
        private bool moving;
        /// <summary>
        /// True only while a person's input is being routed through the pane; this is what tells a
        /// person's scroll apart from a layout change.
        /// </summary>
        private bool input;
        /// <summary>
        /// Set when a person moves the pane and cleared on the next ScrollChanged, which decides
        /// whether the new position resumes following.
        /// </summary>
        private bool personMoved;

        /// <param name="pane">The pane being followed; its size and scroll events are the whole input.</param>
        public FollowLatest(ScrollViewer pane)
        {
            this.pane = pane;
            pane.PropertyChanged += (_, args) =>
            {
                if (args.Property == ScrollViewer.OffsetProperty)
                {
                    OnOffsetChanged();
                }
            };
            pane.ScrollChanged += (_, _) => OnScrollChanged();

            // A wheel turn, a key or a scroll gesture counts as a person's input while it is routed
            // through the pane.
            Begin(InputElement.PointerWheelChangedEvent, InputElement.PointerWheelChangedEvent);
            Begin(InputElement.KeyDownEvent, InputElement.KeyDownEvent);
            Begin(InputElement.ScrollGestureEvent, InputElement.ScrollGestureEndedEvent);

            // A left-button press on the pane, or any press on a scrollbar of its own, is somebody's
            // too, until the pointer is released or its capture is lost.
            pane.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
            {
                // Any press on the pane's own scrollbar counts as input, whichever button is used.
                if (args.GetCurrentPoint(pane).Properties.IsLeftButtonPressed ||
                    (args.Source is Visual source &&
                     source.FindAncestorOfType<ScrollBar>(includeSelf: true) is not null))
                {
                    input = true;
                }
            }, RoutingStrategies.Tunnel, handledEventsToo: true);
            pane.AddHandler(InputElement.PointerReleasedEvent, (_, _) => input = false,
                RoutingStrategies.Bubble, handledEventsToo: true);
            pane.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => input = false,
                RoutingStrategies.Bubble, handledEventsToo: true);

            void Begin(RoutedEvent begins, RoutedEvent ends)
            {
                pane.AddHandler(begins, new EventHandler<RoutedEventArgs>((_, _) => input = true),
                    RoutingStrategies.Tunnel, handledEventsToo: true);
                pane.AddHandler(ends, new EventHandler<RoutedEventArgs>((_, _) => input = false),
                    RoutingStrategies.Bubble, handledEventsToo: true);
            }
        }

        /// <summary>Whether <see cref="Latest"/> has been called and nothing has asked to look away since.</summary>
        public bool Following { get; private set; } = true;

        /// <summary>Whether the pane reads as scrolled to its end.</summary>
        public bool AtLatest => pane.Extent.Height - pane.Offset.Y - pane.Viewport.Height < BottomTolerance;

        /// <summary>Raised when following starts again after it had stopped.</summary>
        public event EventHandler? Locked;

        /// <summary>Raised when a person moves the pane.</summary>
        public event EventHandler? Scrolled;

        /// <summary>Follows the content and keeps following it.</summary>
        public void Latest()
        {
            // Lock comes first, so Locked is raised even when the pane is already at its end.
            Lock();

            if (!AtLatest)
            {
                ToEnd();
            }
        }

        /// <summary>Opens a view that is following or not, scrolling to the end when following.</summary>
        public void Open(bool follow)
        {
            // Open sets Following directly without raising Locked, and drops any move a person
            // made in the previous view.
            Following = follow;
            personMoved = false;

            if (follow && !AtLatest)
            {
                ToEnd();
            }
        }

        /// <summary>Moves the pane to a Y offset from somewhere other than a person's own scrolling.</summary>
        /// <remarks>
        /// The caller decides whether to follow the content; this only makes sure the resulting offset
        /// change is read as a move and not as somebody moving the pane.
        /// </remarks>
        public void Move(double offsetY)
        {
            moving = true;
            try
            {
                // While moving is set, OnOffsetChanged ignores the change, so this move neither
                // stops following nor raises Scrolled.
                pane.Offset = pane.Offset.WithY(offsetY);
            }
            finally
            {
                moving = false;
            }
        }

        private void OnOffsetChanged()
        {
            if (moving || !input)
            {
                return;
            }

            personMoved = true;
            // A person's move that stays at the end keeps following; any move away from the end
            // stops it.
            if (!AtLatest)
            {
                Following = false;
            }

            Scrolled?.Invoke(this, EventArgs.Empty);
        }

        private void OnScrollChanged()
        {
            if (personMoved)
            {
                personMoved = false;
                // Scrolling back down to the end resumes following.
                if (AtLatest)
                {
                    Lock();
                }
            }

            // Content that grew or a viewport that shrank while following is pulled back to the
            // end.
            if (Following && !AtLatest)
            {
                ToEnd();
            }
        }

        private void Lock()
        {
            var resuming = !Following;
            Following = true;

            // Locked is raised only on a change from not following to following, never on repeated
            // calls.
            if (resuming)
            {
                Locked?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ToEnd()
        {
            moving = true;
            try
            {
                pane.ScrollToEnd();
            }
            finally
            {
                moving = false;
            }
        }
    }
}
