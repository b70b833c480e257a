using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ImobiControl.Desktop;

internal static class HtmlPdf {
    public static async Task<byte[]> Render(CoreWebView2Environment environment, Uri baseUrl, string html) {
        // NavigateToString stops at 2 MB, so the HTML goes through a file; the <base> element
        // makes its relative addresses load from the server.
        string name = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string page = name + ".html", pdf = name + ".pdf";
        using WebView2 browser = new();
        try {
            Match head = Regex.Match(html, @"<head(\s[^>]*)?>", RegexOptions.IgnoreCase);
            File.WriteAllText(page, html.Insert(head.Success ? head.Index + head.Length : 0, $"<base href=\"{WebUtility.HtmlEncode(baseUrl.AbsoluteUri)}\">"), new System.Text.UTF8Encoding(false));
            await browser.EnsureCoreWebView2Async(environment);
            TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs> loaded = new();
            browser.CoreWebView2!.NavigationCompleted += (_, e) => loaded.TrySetResult(e);
            browser.CoreWebView2.Navigate(new Uri(page).AbsoluteUri);
            CoreWebView2NavigationCompletedEventArgs result = await loaded.Task;
            if (!result.IsSuccess) throw new InvalidOperationException($"Não foi possível carregar a ficha para impressão ({result.WebErrorStatus}).");
            if (!await browser.CoreWebView2.PrintToPdfAsync(pdf)) throw new InvalidOperationException("Não foi possível gerar o PDF da ficha.");
            return File.ReadAllBytes(pdf);
        } finally {
            File.Delete(page);
            File.Delete(pdf);
        }
    }
}
