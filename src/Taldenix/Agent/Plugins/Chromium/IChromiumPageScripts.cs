using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Plugins.Chromium;

/// <summary>Runs page scripts and text input in Chromium.</summary>
internal interface IChromiumPageScripts {
    /// <summary>Executes JavaScript and returns its result as text.</summary>
    Task<string> EvaluateAsync(string script, CancellationToken cancellationToken);

    /// <summary>Types the given text into the page.</summary>
    Task TypeAsync(string text, CancellationToken cancellationToken);
}
