/*
 * Returns a closed rounded-rectangle path built from four corner arcs, clockwise from the
 * top-left, with each arc joined to the next by a straight edge. The caller must dispose the path.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DorsaVan {
internal static class LauncherShape {
	internal static GraphicsPath Rounded(Rectangle bounds, float radius) {
		float diameter = radius * 2;
		GraphicsPath path = new GraphicsPath();
		path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
		path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
		path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
		path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
		path.CloseFigure();
		return path;
	}
}
}
