using System.Reflection;
using System.Xml.Linq;

namespace Taldenix.Inference.Common.Setup;

/// <summary>
/// Loads the SVG marks embedded as resources, so SVG markup is never duplicated or hand-typed
/// alongside a setup.
/// </summary>
public static class SetupIcons
{
    /// <summary>The embedded mark for the OpenAI setup option.</summary>
    public const string OpenAiResource = "Icons/openai.svg";

    /// <summary>
    /// Reads one embedded SVG document and returns its view box and its child elements with the
    /// namespace declarations removed, so the markup can be placed inline in HTML.
    /// </summary>
    /// <param name="assembly">The assembly that embeds the icon.</param>
    /// <param name="name">The manifest name of the embedded SVG.</param>
    /// <exception cref="InvalidOperationException">No such resource, or a document without a view box.</exception>
    public static SetupIcon FromResource(Assembly assembly, string name)
    {
        // Both arguments are checked before the resource lookup, so a bad name fails here rather
        // than as a missing resource.
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException(assembly.GetName().Name + " embeds no icon named '" + name + "'.");
        // The root element must be the svg itself; only its view box is kept, and its own
        // attributes such as width are dropped.
        var document = XElement.Load(stream);
        var viewBox = (string?)document.Attribute("viewBox")
            ?? throw new InvalidOperationException("The icon '" + name + "' has no view box.");
        // Only child elements are emitted; text directly under the root, such as a style block
        // body, is not copied.
        var body = string.Concat(document.Elements().Select(element =>
            WithoutNamespace(element).ToString(SaveOptions.DisableFormatting)));
        return new SetupIcon(body, viewBox);
    }

    /// <summary>
    /// Every element and attribute is rebuilt under its local name, so prefixed attributes like
    /// xlink:href lose their prefix and text content is not carried over.
    /// </summary>
    private static XElement WithoutNamespace(XElement element) => new(element.Name.LocalName,
        element.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration)
            .Select(attribute => new XAttribute(attribute.Name.LocalName, attribute.Value)),
        element.Elements().Select(WithoutNamespace));
}
