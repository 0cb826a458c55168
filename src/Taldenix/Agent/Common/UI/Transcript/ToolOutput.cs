/*
 * Renders a tool's transcript output as a stack of panels. Of walks the parts and keeps those
 * whose ForPerson flag matches direct. Each kept part gets a panel suited to it: text (markdown
 * when direct, raw otherwise), resource or binary. A panel may also hold a preview matched by
 * position, an omission note and metadata JSON. The structured result, details and empty-content
 * note are added only in the model view or when every part is person-directed. Inspection wraps
 * the model-directed rendering in an Expander that builds it on first expansion.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Common.Markdown;
using Button = Avalonia.Controls.Button;
using Expander = Avalonia.Controls.Expander;
using Image = Avalonia.Controls.Image;
using Panel = Avalonia.Controls.Panel;
using StackPanel = Avalonia.Controls.StackPanel;
using TextBlock = Avalonia.Controls.TextBlock;

namespace Taldenix.Agent.Common.UI.Transcript;

/// <summary>
/// Neutral transcript tool output. Person-directed and model-directed material
/// stay separate.
/// </summary>
public static class ToolOutput
{
    /// <summary>
    /// Media types that may be decoded inline, and only in the direct view when no preview exists.
    /// </summary>
    private static readonly string[] InlineImages =
        ["image/png", "image/jpeg", "image/gif", "image/webp"];

    /// <summary>Renders output for a person or for the model.</summary>
    public static StackPanel Of(TranscriptOutput output, bool direct,
        IReadOnlyList<TranscriptPreview> previews, TranscriptContext context)
    {
        var pane = ConversationText.In(new StackPanel { Spacing = 8 });
        pane.Classes.Add("tool-output");
        foreach (var part in output.Parts)
        {
            // direct = true keeps person-directed parts; false keeps model-directed ones.
            if (part.ForPerson != direct) continue;
            var omittedBytes = part.OmittedBytes;
            // Uses the first preview whose Position matches the part, or null when none does.
            var preview = previews.FirstOrDefault(item => item.Position == part.Position);
            var panel = new StackPanel { Spacing = 4 };
            panel.Classes.Add("tool-output-part");
            switch (part)
            {
                case TranscriptTextPart text:
                    panel.Children.Add(Copy("Copy text", "Copy tool text", text.Text));
                    panel.Children.Add(direct
                        ? ConversationText.In(new ConversationMarkdown(context, text.Text) { Classes = { "body" } })
                        : Raw(text.Text));
                    break;
                case TranscriptResourcePart resource:
                    panel.Children.Add(Forms.Text($"{resource.Label}: {resource.Uri}"));
                    if (preview is not null)
                        panel.Children.Add(Preview(preview, context, AttachmentPreviewSize.Thumbnail));
                    panel.Children.Add(Copy("Copy path", "Copy resource path", resource.Uri));
                    if (resource.BodyText is { } written)
                    {
                        panel.Children.Add(Copy("Copy text", "Copy resource text", written));
                        panel.Children.Add(Raw(written));
                    }
                    else if (resource.BodyBytes is { } bytes && omittedBytes is null)
                        panel.Children.Add(Save($"Save resource ({bytes.Length} bytes)", resource.SuggestedName, bytes, context));
                    break;
                case TranscriptBinaryPart binary:
                    panel.Children.Add(Forms.Text($"{binary.Label} · {binary.MediaType}"));
                    if (preview is not null)
                        panel.Children.Add(Preview(preview, context, direct ? AttachmentPreviewSize.Display : AttachmentPreviewSize.Thumbnail));
                    // Omitted bytes mean the content was not retained, so there is nothing to
                    // decode or save.
                    if (omittedBytes is null && binary.Bytes is { } content)
                    {
                        // An existing preview takes precedence over inline decoding. If Decode
                        // returns null, the image is skipped but the Save button is still added.
                        if (preview is null && direct && Array.IndexOf(InlineImages, binary.MediaType) >= 0 &&
                            Decode(content) is { } bitmap)
                        {
                            var image = new Image
                            {
                                Source = bitmap,
                                Stretch = Stretch.Uniform,
                                StretchDirection = StretchDirection.DownOnly,
                            };
                            image.Classes.Add("tool-output-image");
                            AutomationProperties.SetName(image, binary.Label);
                            panel.Children.Add(image);
                        }
                        panel.Children.Add(Save($"Save content ({content.Length} bytes)", binary.SuggestedName, content, context));
                    }
                    break;
            }
            // The omission note is added for any part kind, after the kind-specific controls.
            if (omittedBytes is { } omitted)
                panel.Children.Add(Forms.Text($"{omitted} bytes were not retained in session history.", "tool-output-omission"));
            if (part.Metadata is { } metadata)
                panel.Children.Add(Raw(JsonText(metadata)));
            pane.Children.Add(panel);
        }
        // With no parts, All returns true, so even the direct view shows "No content returned." A
        // direct view holding one person part and one model part skips this section.
        if (!direct || output.Parts.All(part => part.ForPerson))
        {
            if (output.Structured is { } structured)
            {
                pane.Children.Add(Forms.Text("Structured result"));
                pane.Children.Add(Raw(JsonText(structured)));
            }
            if (output.Details is { } details)
            {
                pane.Children.Add(Forms.Text("Details"));
                pane.Children.Add(Raw(JsonText(details)));
            }
            if (output.Parts.Count == 0) pane.Children.Add(Forms.Text("No content returned."));
        }
        return pane;
    }

    /// <summary>Optional retained-content inspection default-collapsed below the normal display.</summary>
    public static Expander Inspection(TranscriptOutput tool, IReadOnlyList<TranscriptPreview> previews,
        TranscriptContext context)
    {
        var inspection = new Expander { Header = "Inspect retained content", HorizontalAlignment = HorizontalAlignment.Stretch };
        inspection.Classes.Add("tool-rich-inspection");
        // ??= builds the content once and reuses it on later expansions. Passing false renders the
        // model-directed parts.
        inspection.Expanding += (_, _) =>
            inspection.Content ??= Of(tool, false, previews, context);
        return inspection;
    }

    private static AttachmentPreviewView Preview(TranscriptPreview preview,
        TranscriptContext context, AttachmentPreviewSize size) =>
        new(preview, size, context.Images);

    private static TextBlock Raw(string text) => Forms.Text(text, "tool-output-text");

    private static Button Copy(string label, string name, string text)
    {
        // Same pattern as the card's copy button: declared first so the click lambda can refer to
        // the button.
        Button? button = null;
        button = Action(label, name, () => CopyFeedback.CopyAsync(button!, text));
        return button;
    }

    private static Button Action(string label, string name, Func<Task> click)
    {
        var button = Forms.Button(label, "ghost", click, ButtonSize.Small, toolTip: true);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetName(button, name);
        return button;
    }

    private static Button Save(string label, string suggestedName, ReadOnlyMemory<byte> data,
        TranscriptContext context) =>
        Action(label, label, () => context.Save(suggestedName, data));

    private static Bitmap? Decode(ReadOnlyMemory<byte> data)
    {
        // ToArray copies the bytes into a read-only stream for the Bitmap. Only the listed
        // exception types become null, so undecodable data falls back to the Save button alone,
        // and any other exception propagates.
        try { using var stream = new MemoryStream(data.ToArray(), false); return new Bitmap(stream); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException or IOException) { return null; }
    }

    /// <summary>
    /// A default JsonElement has Undefined kind, on which GetRawText would throw, so it is shown as
    /// a placeholder instead.
    /// </summary>
    private static string JsonText(System.Text.Json.JsonElement value) =>
        value.ValueKind == System.Text.Json.JsonValueKind.Undefined ? "Undefined JSON" : value.GetRawText();
}
