using Avalonia.Controls;

namespace Taldenix.Agent.Common.UI.Controls;

public sealed partial class KeyedViews<TKey, TItem, TControl> where TControl : Control
{
    private sealed partial class Kept
    {
        public Kept(TControl control, TItem item)
        {
            Control = control;
            Item = item;
        }
    }
}
