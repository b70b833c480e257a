using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Mono's WinForms takes windows on one test thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImobiControl.Desktop.Tests;

// Serves a page titled "Página de teste" on 127.0.0.1 until disposed.
internal sealed class PageServer : IDisposable {
    private readonly HttpListener listener = new();
    public Uri Url { get; }

    public PageServer(int port = 0) {
        Url = new($"http://127.0.0.1:{(port == 0 ? FreePort() : port)}/");
        listener.Prefixes.Add(Url.AbsoluteUri);
        listener.Start();
        Task.Run(() => {
            byte[] page = Encoding.UTF8.GetBytes("<html><head><title>Página de teste</title></head></html>");
            while (listener.IsListening) {
                try {
                    HttpListenerContext context = listener.GetContext();
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                } catch (Exception) when (!listener.IsListening) { }
            }
        });
    }

    public static int FreePort() {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => listener.Close();
}

internal static class Ui {
    public static MainWindow Open(Uri url) {
        // The program's awaits return to the window's thread, as under Application.Run.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        MainWindow window = new(new Settings(url, "Teste"));
        window.Show();
        return window;
    }

    public static MainWindow OpenConnected(PageServer server) {
        MainWindow window = Open(server.Url);
        WaitFor(() => Status(window) == "Conectado • 127.0.0.1");
        return window;
    }

    public static T Field<T>(MainWindow window, string name) => (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
    public static string Status(MainWindow window) => Field<Label>(window, "status").Text;
    public static CoreWebView2 Core(MainWindow window) => Field<WebView2>(window, "browser").CoreWebView2!;

    // Pumps the window's messages until condition holds; fails after the bound.
    public static void WaitFor(Func<bool> condition, int seconds = 30) {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition()) {
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "Tempo de espera excedido.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Runs action and returns the text of the message box it shows within the bound, closing the
    // box; null when none shows.
    public static string? MessageBoxText(Action action, int seconds = 2) {
        string? text = null;
        using System.Windows.Forms.Timer timer = new() { Interval = 50 };
        timer.Tick += (_, _) => {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) {
                FieldInfo? field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (field is null) continue;
                text = (string)field.GetValue(form);
                form.Close();
            }
        };
        timer.Start();
        action();
        Stopwatch watch = Stopwatch.StartNew();
        while (text is null && watch.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(10); }
        return text;
    }
}
