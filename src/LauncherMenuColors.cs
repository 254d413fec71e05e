/*
 * Overrides four entries of the professional tool-strip colour table: drop-down background,
 * selected-item fill and both borders, which share one colour. All other entries keep their
 * defaults.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DorsaVan {
internal sealed class LauncherMenuColors : ProfessionalColorTable {
	public override Color ToolStripDropDownBackground { get { return Color.FromArgb(23, 26, 27); } }
	public override Color MenuItemSelected { get { return Color.FromArgb(64, 56, 42); } }
	public override Color MenuItemBorder { get { return Color.FromArgb(108, 96, 76); } }
	public override Color MenuBorder { get { return Color.FromArgb(108, 96, 76); } }
}
}
