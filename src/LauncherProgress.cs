/*
 * Owner-painted, double-buffered progress bar. Setting Value repaints it, and values at or below
 * zero draw only the background.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorsaVan {
internal sealed class LauncherProgress : Control {
	private int value;
	internal LauncherProgress() {
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
		BackColor = Color.FromArgb(52, 49, 42);
	}
	internal int Value {
		get { return value; }
		set {
			this.value = value;
			Invalidate();
		}
	}
	protected override void OnPaint(PaintEventArgs e) {
		e.Graphics.Clear(BackColor);
		if (value <= 0) return;
		using(SolidBrush gold = new SolidBrush(Color.FromArgb(220, 187, 117)))
			e.Graphics.FillRectangle(gold, 0, 0, Width * Math.Min(value, 100) / 100, Height);
	}
}
}
