using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// One button of the 138-px caption strip of three. It paints its glyph in ForeColor: 0 a dash
/// (minimize), 1 a square (maximize), 2 a cross (close). The owner sets its colours.
/// </summary>
internal class CaptionButton : Button {
    private readonly int glyph;

    internal CaptionButton(int glyph) {
        this.glyph = glyph;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Size = new Size(46, 32);
        Margin = Padding.Empty;
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        int x = Width / 2, y = Height / 2;
        using (Pen pen = new Pen(ForeColor)) {
            if (glyph == 0) e.Graphics.DrawLine(pen, x - 5, y, x + 5, y);
            else if (glyph == 1) e.Graphics.DrawRectangle(pen, x - 5, y - 5, 10, 10);
            else {
                e.Graphics.DrawLine(pen, x - 5, y - 5, x + 5, y + 5);
                e.Graphics.DrawLine(pen, x + 5, y - 5, x - 5, y + 5);
            }
        }
    }
}
