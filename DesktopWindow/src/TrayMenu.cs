using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The tray icon's menu: "open" first, "exit" after the separator, coloured like the window.
/// </summary>
internal class TrayMenu : ContextMenuStrip {
    private readonly Palette palette = new Palette();

    internal ToolStripItem OpenItem { get; private set; }
    internal ToolStripItem ExitItem { get; private set; }

    /// <summary>
    /// Takes the open and exit items already added and shows the icon image on the open item.
    /// </summary>
    internal void Configure(string iconPath) {
        OpenItem = Items[0];
        ExitItem = Items[Items.Count - 1];
        OpenItem.Image = Image.FromFile(iconPath);
        Renderer = palette;
    }

    /// <summary>
    /// Uses the palette of DesktopWindow.ApplyTheme; any value other than "light" is dark.
    /// </summary>
    internal void SetTheme(string theme) {
        bool dark = theme != "light";
        palette.Surface = dark ? Color.FromArgb(24, 24, 26) : Color.FromArgb(240, 240, 242);
        palette.Hover = dark ? Color.FromArgb(48, 48, 52) : Color.FromArgb(233, 233, 237);
        BackColor = palette.Surface;
        ForeColor = dark ? Color.FromArgb(238, 238, 241) : Color.FromArgb(37, 37, 41);
        foreach (ToolStripItem item in Items) {
            item.BackColor = BackColor;
            item.ForeColor = ForeColor;
        }
        Invalidate();
    }

    private sealed class Palette : ToolStripProfessionalRenderer {
        internal Color Surface;
        internal Color Hover;

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
            using (SolidBrush brush = new SolidBrush(e.Item.Selected ? Hover : Surface)) e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
        }
    }
}
