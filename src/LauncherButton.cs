/*
 * Flat button styled from an icon key: play gets its own fill colour, every other key a shared
 * one, and only minimize and close get glyph text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DorsaVan {
internal sealed class LauncherButton : Button {
	internal LauncherButton(string icon, string accessibleName) {
		AccessibleName = accessibleName;
		FlatStyle = FlatStyle.Flat;
		FlatAppearance.BorderColor = Color.FromArgb(108, 96, 76);
		BackColor = icon == "play" ? Color.FromArgb(128, 94, 42) : Color.FromArgb(34, 37, 38);
		ForeColor = Color.FromArgb(241, 234, 216);
		UseVisualStyleBackColor = false;
		Cursor = Cursors.Hand;
		if (icon == "minimize") Text = "—";
		else if (icon == "close") Text = "✕";
	}
}
}
