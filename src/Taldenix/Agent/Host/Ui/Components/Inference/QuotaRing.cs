using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Taldenix.Agent.Host.Ui.Components.Inference;

/// <summary>The small meter of <see cref="AccountQuota"/>: a ring filled by the fullest window's
/// used fraction, dimmed while stale and dashed while updating; an empty ring when nothing is known.</summary>
public sealed class QuotaRing : Control
{
	private const double Diameter = 16, Thickness = 2.5;
	private double? used;
	private bool stale, updating;

	public QuotaRing()
	{
		Width = Diameter;
		Height = Diameter;
		Classes.Add("quota-ring");
	}

	/// <summary>Shows a used fraction from 0 to 1 (or none) and the state it was read in.</summary>
	public void Show(double? fraction, bool isStale, bool isUpdating)
	{
		if (used == fraction && stale == isStale && updating == isUpdating) return;
		used = fraction;
		stale = isStale;
		updating = isUpdating;
		InvalidateVisual();
	}

	public override void Render(DrawingContext context)
	{
		var radius = (Math.Min(Bounds.Width, Bounds.Height) - Thickness) / 2;
		if (radius <= 0) return;
		var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
		var opacity = stale ? 0.45 : 1.0;
		var track = new Pen(new SolidColorBrush(Colors.Gray, 0.35 * opacity), Thickness);
		context.DrawEllipse(null, track, center, radius, radius);
		if (used is not { } fraction || fraction <= 0) return;
		var color = fraction >= 0.9 ? Colors.IndianRed : fraction >= 0.7 ? Colors.Orange : Colors.SeaGreen;
		var pen = new Pen(new SolidColorBrush(color, opacity), Thickness, updating ? new DashStyle([1.5, 1.5], 0) : null);
		if (fraction >= 1)
		{
			context.DrawEllipse(null, pen, center, radius, radius);
			return;
		}
		// The arc starts at twelve o'clock and runs clockwise.
		var angle = fraction * 2 * Math.PI;
		var start = new Point(center.X, center.Y - radius);
		var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
		var geometry = new StreamGeometry();
		using (var figure = geometry.Open())
		{
			figure.BeginFigure(start, false);
			figure.ArcTo(end, new Size(radius, radius), 0, fraction > 0.5, SweepDirection.Clockwise);
			figure.EndFigure(false);
		}
		context.DrawGeometry(null, pen, geometry);
	}
}
