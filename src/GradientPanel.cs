namespace ImobiControl.Desktop;

// The title bar, painted with the same gradient as MainWindow's background.
internal sealed class GradientPanel : Panel {
    public static readonly Color Start = Color.FromArgb(24, 46, 89);
    public static readonly Color End = Color.FromArgb(41, 85, 166);

    public GradientPanel() {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
        if (ClientSize.Width < 1 || ClientSize.Height < 1) return;
        using System.Drawing.Drawing2D.LinearGradientBrush brush = new(ClientRectangle, Start, End, 0F);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }
}
