// Stand-in for the WebView2 WinForms control (Windows only): see CoreWebView2.cs.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

// Shows the loaded title and address as plain text in place of the page.
public class WebView2 : Control {
    public CoreWebView2? CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) {
        if (CoreWebView2 is not null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        CoreWebView2 = new(environment);
        CoreWebView2.NavigationCompleted += (_, _) => Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (CoreWebView2 is not null) TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle + "\n" + CoreWebView2.Source, Font, ClientRectangle, Color.FromArgb(46, 62, 91));
    }
}
