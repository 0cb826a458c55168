using System.Collections.Generic;

namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>
/// The fixed emoji fallback list, passed to the renderer directly by the hand-off
/// path rather than read out of a theme. It is deliberately not a theme concern:
/// the fallback list is an operational guarantee, not a designed value, and it has
/// no place in a theme bundle or the theme catalogue.
/// </summary>
public interface IFontFallbacks
{
    /// <summary>
    /// Handed to the renderer directly; themes and the theme catalogue never supply or override
    /// these families.
    /// </summary>
    IReadOnlyList<string> Families { get; }
}
