namespace Taldenix.Common.Markdown.Mermaid;

/// <summary>The colour scheme a Mermaid diagram is rendered in.</summary>
public enum MermaidTheme
{
    Light,
    Dark
}
