using System.IO;

namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// A dialog with a set of buttons; Show returns the chosen button's 0-based
/// index.
/// </summary>
public interface IShellDialog
{
    /// <summary>
    /// Shows the dialog with the given default button; problems are written
    /// to `output`.
    /// </summary>
    public int Show(string title, string message, IReadOnlyList<string> labels, int defaultIndex, TextWriter output);
}
