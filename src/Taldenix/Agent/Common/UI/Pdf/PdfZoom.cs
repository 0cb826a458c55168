using System.Collections.Generic;

namespace Taldenix.Agent.Common.UI.Pdf;

public abstract record PdfZoom
{
    /// <summary>
    /// The private constructor keeps every subtype nested here, so a switch over Percent, FitWidth
    /// and FitPage covers all zoom modes.
    /// </summary>
    private PdfZoom()
    {
    }

    /// <summary>Zoom range for percentage steps.</summary>
    public static IReadOnlyList<int> Percents { get; } = [50, 75, 100, 125, 150, 200, 400];

    /// <summary>
    /// Value is not checked against Percents.
    /// </summary>
    public sealed record Percent(int Value) : PdfZoom;

    /// <summary>Fit the page width to the available viewport width.</summary>
    public sealed record FitWidth : PdfZoom;

    /// <summary>Fit the entire page within the viewport height.</summary>
    public sealed record FitPage : PdfZoom;
}
