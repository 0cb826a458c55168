using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Styling;

namespace Taldenix.Agent.Common.UI.Controls
{
    /// <summary>
    /// Plays an animation on an element through a style added to the element's own styles, with no
    /// code-behind hosting it.
    /// </summary>
    /// <remarks>
    /// The style matches the element by its type, so the animation applies to the element itself
    /// without a selector that has to reach it from elsewhere in the tree.
    /// </remarks>
    public static class LoopingAnimation
    {
        /// <summary>
        /// Animates <paramref name="target"/> with <paramref name="animation"/> for the life of the style
        /// collection it is added to, which is as long as <paramref name="target"/> is alive.
        /// </summary>
        /// <typeparam name="T">
        /// A <see cref="StyledElement"/>, because the style is added to its <see cref="StyledElement.Styles"/>
        /// and selects elements of type <typeparamref name="T"/>.
        /// </typeparam>
        public static void Play<T>(T target, Animation animation)
            where T : StyledElement
        {
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(animation);

            var styles = target.Styles;

            // The selector matches type T only, but a style in the target's own Styles also
            // applies to matching elements beneath it in the tree.
            var style = new Style(static selector => selector.OfType<T>());
            style.Animations.Add(animation);
            // Each call adds another style, so playing twice on the same target runs both
            // animations.
            styles.Add(style);
        }
    }
}
