/*
 * Paints a rounded background under each text range the callback returns, on the selection layer.
 * The callback runs again on every draw, so the ranges it returns can change between draws.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Taldenix.Agent.Common.UI.Code;

/// <summary>Background rectangles for the supplied text ranges.</summary>
internal sealed class RangeMarks : IBackgroundRenderer
{
	private Func<IReadOnlyList<(int Start, int Length, IBrush Brush)>> ranges;

	public RangeMarks(Func<IReadOnlyList<(int Start, int Length, IBrush Brush)>> ranges) => this.ranges = ranges;

	public KnownLayer Layer => KnownLayer.Selection;

	public void Draw(TextView textView, DrawingContext drawingContext)
	{
			// Geometry cannot be built from stale visual lines, so nothing is drawn until layout
			// is valid again.
			if (!textView.VisualLinesValid) return;
			foreach ((int start, int length, IBrush brush) in ranges())
			{
				BackgroundGeometryBuilder builder = new() { CornerRadius = 2 };
				// A zero-length range grows to one character so it stays visible; for example,
				// (10, 0) marks offset 10.
				builder.AddSegment(textView, new TextSegment { StartOffset = start, Length = Math.Max(1, length) });
				Avalonia.Media.Geometry? geometry = builder.CreateGeometry();
				if (geometry != null) drawingContext.DrawGeometry(brush, null, geometry);
			}
	}
}
