/*
 * Paints the panel background as a rounded shape filled with FillColor, using a path built by
 * SlimProgress.Rounded; the transparent BackColor lets the parent show around it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DalvaLixUpdater;

internal sealed class RoundPanel : Panel
{
    public Color FillColor { get; set; } = Color.FromArgb(36, 42, 62);
    public int Radius { get; set; } = 10;

    public RoundPanel()
    {
        DoubleBuffered = true;
        BackColor = Color.Transparent;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(FillColor);
        // Subtracting one from width and height keeps the path's right and bottom edges inside the
        // panel's drawable area.
        using var path = SlimProgress.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
        e.Graphics.FillPath(brush, path);
    }
}
