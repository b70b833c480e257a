using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ImobiControl.Desktop;

// An ordinary window around one WebView2: the page's print popup, or the PDF preview where the
// person prints.
internal sealed class PrintWindow : Form {
    public WebView2 Browser { get; } = new() { Dock = DockStyle.Fill };

    public PrintWindow(string name, Icon icon) {
        Text = name;
        Icon = icon;
        Font = new Font("Segoe UI", 10F);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1000, 800);
        // The browser is a child control, so it is disposed with the window.
        Controls.Add(Browser);
    }

    public void Configure() {
        Browser.CoreWebView2!.Settings.AreDevToolsEnabled = false;
        Browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
        Browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
        // The popup asks to close after printing (print(); close()).
        Browser.CoreWebView2.WindowCloseRequested += (_, _) => Close();
    }

    public static async Task ShowPdf(Form owner, string title, Icon icon, CoreWebView2Environment environment, byte[] pdf) {
        PrintWindow window = new(title, icon);
        // WebView2's own PDF viewer opens the document from a file, which goes with the window.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        window.Disposed += (_, _) => File.Delete(file);
        try {
            File.WriteAllBytes(file, pdf);
            window.Show(owner);
            await window.Browser.EnsureCoreWebView2Async(environment);
            window.Configure();
            window.Browser.CoreWebView2!.Navigate(new Uri(file).AbsoluteUri);
        } catch {
            window.Dispose();
            throw;
        }
    }
}
