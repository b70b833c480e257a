using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using PDFtoImage;

namespace ImobiControl.Desktop.Tests;

public sealed class PrintTests {
    // Three blank pages; PDFium rebuilds the missing cross-reference table.
    private static readonly byte[] ThreePages = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R 4 0 R 5 0 R]/Count 3>>endobj\n" +
        string.Concat(Enumerable.Range(3, 3).Select(n => $"{n} 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 300 400]>>endobj\n")) + "trailer<</Root 1 0 R>>\n%%EOF\n");

    private static string Message(object message) => JsonSerializer.Serialize(message);

    // Runs action and returns the job that cups-pdf writes, once it is whole.
    private static byte[] PrintedJob(Action action) {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        string[] before = Directory.Exists(folder) ? Directory.GetFiles(folder) : [];
        action();
        byte[]? job = null;
        Ui.WaitFor(() => {
            string? file = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pdf").Except(before).FirstOrDefault() : null;
            try {
                byte[]? bytes = file is null ? null : File.ReadAllBytes(file);
                job = bytes is not null && Conversion.GetPageCount(bytes) > 0 ? bytes : null;
            } catch (Exception) { }
            return job is not null;
        }, 120);
        return job!;
    }

    [Fact]
    public void PrintPopupHostsThePopupAndClosesWhenAsked() {
        using PageServer server = new();
        using MainWindow window = Ui.OpenConnected(server);
        CoreWebView2 core = Ui.Core(window);
        Task<CoreWebView2?> popup = core.SimulateWindowOpenAsync("about:blank#imobicontrol-print");
        Ui.WaitFor(() => popup.IsCompleted);
        PrintWindow printWindow = Application.OpenForms.OfType<PrintWindow>().Single();
        Assert.Same(printWindow.Browser.CoreWebView2, popup.Result);
        popup.Result!.SimulateWindowClose();
        Ui.WaitFor(() => !Application.OpenForms.OfType<PrintWindow>().Any());
        Assert.Null(core.SimulateWindowOpenAsync("ftp://127.0.0.1/impressao").Result);
        Assert.Empty(Application.OpenForms.OfType<PrintWindow>());
    }

    [Fact]
    public void PdfPreviewShowsTheDocument() {
        using PageServer server = new();
        using MainWindow window = Ui.OpenConnected(server);
        Ui.Core(window).SimulateWebMessage(Message(new { tipo = "imprimir-pdf", pdf = Convert.ToBase64String(ThreePages), titulo = "Recibo" }));
        PrintWindow? preview = null;
        Ui.WaitFor(() => (preview = Application.OpenForms.OfType<PrintWindow>().FirstOrDefault(form => form.Browser.CoreWebView2?.Source.StartsWith("file:") == true)) is not null);
        Assert.Equal("Teste — Recibo", preview!.Text);
        string file = new Uri(preview.Browser.CoreWebView2!.Source).LocalPath;
        Assert.Equal(ThreePages, File.ReadAllBytes(file));
        preview.Close();
        Ui.WaitFor(() => !File.Exists(file));
    }

    [Fact]
    public void PrintMessagesAreChecked() {
        using PageServer server = new(), other = new();
        using MainWindow window = Ui.OpenConnected(server);
        CoreWebView2 core = Ui.Core(window);
        string badBase64 = Message(new { tipo = "imprimir-pdf", pdf = "%%%" });
        Assert.Null(Ui.MessageBoxText(() => core.SimulateWebMessage(Message(new { tipo = "imprimir-outro", pdf = "%%%" }))));
        foreach (string message in new[] { badBase64, Message(new { tipo = "imprimir-pdf", pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes("<html>")) }), Message(new { tipo = "imprimir-html", html = "" }) })
            Assert.StartsWith("Não foi possível imprimir o documento.", Ui.MessageBoxText(() => core.SimulateWebMessage(message)));
        core.Navigate(other.Url.AbsoluteUri);
        Ui.WaitFor(() => core.Source == other.Url.AbsoluteUri);
        Assert.Null(Ui.MessageBoxText(() => core.SimulateWebMessage(badBase64)));
        Assert.Empty(Application.OpenForms.OfType<PrintWindow>());
    }

    [Fact]
    public void DirectPdfPrintsEveryPageOrOnlyTheOneAsked() {
        using PageServer server = new();
        using MainWindow window = Ui.OpenConnected(server);
        CoreWebView2 core = Ui.Core(window);
        string pdf = Convert.ToBase64String(ThreePages);
        Assert.Equal(1, Conversion.GetPageCount(PrintedJob(() => core.SimulateWebMessage(Message(new { tipo = "imprimir-pdf", pdf, direto = true, pagina = 2 })))));
        Assert.Equal(3, Conversion.GetPageCount(PrintedJob(() => core.SimulateWebMessage(Message(new { tipo = "imprimir-pdf", pdf, direto = true })))));
        Assert.Equal("Não foi possível imprimir o documento.\n\nO documento não tem a página 4; ele tem 3 página(s).", Ui.MessageBoxText(() => core.SimulateWebMessage(Message(new { tipo = "imprimir-pdf", pdf, direto = true, pagina = 4 })), 30));
    }

    [Fact]
    public void DirectHtmlPrintsAJob() {
        using PageServer server = new();
        using MainWindow window = Ui.OpenConnected(server);
        byte[] job = PrintedJob(() => Ui.Core(window).SimulateWebMessage(Message(new { tipo = "imprimir-html", html = "<!DOCTYPE html><html><head><title>Ficha</title></head><body><h1>Ficha</h1></body></html>", titulo = "Ficha" })));
        Assert.Equal(1, Conversion.GetPageCount(job));
        // The heading reaches the paper: the page is not blank.
        using SkiaSharp.SKBitmap page = Conversion.ToImage(job, 0);
        Assert.Contains(page.Pixels, pixel => pixel.Red < 128);
    }
}
