using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Common.Markdown.Mermaid;

/// <summary>Renders Mermaid source into an SVG document.</summary>
public interface IMermaidRenderer
{
    /// <summary>Produces a complete SVG document for the supplied source and theme.</summary>
    ValueTask<string> RenderSvgAsync(string source, MermaidTheme theme, CancellationToken cancellationToken);
}
