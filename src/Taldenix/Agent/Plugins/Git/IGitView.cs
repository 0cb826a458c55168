namespace Taldenix.Agent.Plugins.Git;

/// <summary>A screen that can drive the toolbar's one search box: filter its own list, and be
/// left and returned to.</summary>
internal interface IGitView
{
    /// <summary>What the box asks for on this screen, so each keeps its own word whoever owns the box.</summary>
    string SearchPlaceholder { get; }
    /// <summary>
    /// Each screen narrows only its own list, whichever screen owns the box.
    /// </summary>
    void Filter(string query);
    /// <summary>
    /// Leave and Return bracket a screen's turn with the shared box.
    /// </summary>
    void Leave();
    void Return();
}
