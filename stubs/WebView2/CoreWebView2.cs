// Stand-in for the WebView2 SDK and its Edge runtime (Windows only): the members the program
// calls, with the real signatures. It renders no page: a navigation fetches the address and
// reads its <title>, PrintToPdfAsync hands the loaded address to Debian's chromium, and the
// Simulate* calls do the page's part for tests.
using System.Diagnostics;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException : Exception {
    public WebView2RuntimeNotFoundException(string message) : base(message) { }
}

public class CoreWebView2Environment {
    internal string BrowserPath { get; }
    private CoreWebView2Environment(string browserPath) => BrowserPath = browserPath;

    // The "runtime" is the chromium that renders PDFs: in browserExecutableFolder, else in
    // WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, else on PATH.
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) {
        string? folders = string.IsNullOrEmpty(browserExecutableFolder) ? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") : browserExecutableFolder;
        if (string.IsNullOrEmpty(folders)) folders = Environment.GetEnvironmentVariable("PATH");
        foreach (string folder in (folders ?? "").Split(Path.PathSeparator)) {
            string path = Path.Combine(folder, "chromium");
            if (folder.Length > 0 && File.Exists(path)) return Task.FromResult(new CoreWebView2Environment(path));
        }
        throw new WebView2RuntimeNotFoundException("Couldn't find a compatible Webview2 Runtime installation to host WebViews.");
    }
}

public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
}

public enum CoreWebView2WebErrorStatus { Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError, ValidAuthenticationCredentialsRequired, ValidProxyAuthenticationRequired }

public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) { IsSuccess = isSuccess; WebErrorStatus = webErrorStatus; }
    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) { Source = source; WebMessageAsJson = webMessageAsJson; }
    public string Source { get; }
    public string WebMessageAsJson { get; }
}

public class CoreWebView2Deferral : IDisposable {
    private readonly TaskCompletionSource<bool> completed;
    internal CoreWebView2Deferral(TaskCompletionSource<bool> completed) => this.completed = completed;
    public void Complete() => completed.TrySetResult(true);
    public void Dispose() => Complete();
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    internal readonly TaskCompletionSource<bool> Completed = new();
    internal bool Deferred;
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Handled { get; set; }
    public CoreWebView2? NewWindow { get; set; }
    public CoreWebView2Deferral GetDeferral() { Deferred = true; return new(Completed); }
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

public class CoreWebView2 {
    internal CoreWebView2(CoreWebView2Environment environment) => Environment = environment;
    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";
    internal string DocumentTitle { get; private set; } = "";
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    public event EventHandler<object?>? WindowCloseRequested;

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(Guid.NewGuid().ToString());

    // Only document.title is answered, JSON-encoded as WebView2 returns script results.
    public Task<string> ExecuteScriptAsync(string javaScript) =>
        Task.FromResult(javaScript == "document.title" ? JsonSerializer.Serialize(DocumentTitle, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) : "null");

    public async void Navigate(string uri) {
        // As in WebView2, NavigationStarting is raised after Navigate returns.
        await Task.Yield();
        CoreWebView2NavigationStartingEventArgs starting = new(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) {
            NavigationCompleted?.Invoke(this, new(false, CoreWebView2WebErrorStatus.OperationCanceled));
            return;
        }
        CoreWebView2WebErrorStatus status;
        try {
            WebRequest request = WebRequest.Create(uri);
            request.Proxy = null;
            using WebResponse response = await request.GetResponseAsync();
            using StreamReader reader = new(response.GetResponseStream());
            Match match = Regex.Match(await reader.ReadToEndAsync(), "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : "";
            Source = uri;
            NavigationCompleted?.Invoke(this, new(true, CoreWebView2WebErrorStatus.Unknown));
            return;
        } catch (WebException exception) {
            status = exception.Status switch {
                WebExceptionStatus.ConnectFailure => CoreWebView2WebErrorStatus.CannotConnect,
                WebExceptionStatus.NameResolutionFailure => CoreWebView2WebErrorStatus.HostNameNotResolved,
                WebExceptionStatus.Timeout => CoreWebView2WebErrorStatus.Timeout,
                _ => CoreWebView2WebErrorStatus.Unknown
            };
        } catch (Exception) {
            status = CoreWebView2WebErrorStatus.Unknown;
        }
        NavigationCompleted?.Invoke(this, new(false, status));
    }

    public async Task<bool> PrintToPdfAsync(string resultFilePath) {
        string profile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profile);
        try {
            ProcessStartInfo start = new(Environment.BrowserPath, $"--headless --no-sandbox --disable-gpu --no-pdf-header-footer --no-first-run --disable-background-networking --disable-component-update --disable-sync \"--user-data-dir={profile}\" \"--print-to-pdf={resultFilePath}\" \"{Source}\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using Process process = Process.Start(start)!;
            Task<string> output = process.StandardOutput.ReadToEndAsync(), errors = process.StandardError.ReadToEndAsync();
            await Task.WhenAll(output, errors);
            await Task.Run(() => process.WaitForExit());
            return process.ExitCode == 0 && File.Exists(resultFilePath);
        } finally {
            Directory.Delete(profile, true);
        }
    }

    // Test calls doing the page's part: chrome.webview.postMessage, window.open, window.close
    // and a renderer crash.
    public void SimulateWebMessage(string webMessageAsJson) => WebMessageReceived?.Invoke(this, new(Source, webMessageAsJson));

    public async Task<CoreWebView2?> SimulateWindowOpenAsync(string uri) {
        CoreWebView2NewWindowRequestedEventArgs request = new(uri);
        NewWindowRequested?.Invoke(this, request);
        if (!request.Deferred) request.Completed.TrySetResult(true);
        await request.Completed.Task;
        return request.NewWindow;
    }

    public void SimulateWindowClose() => WindowCloseRequested?.Invoke(this, null);

    public void SimulateProcessFailed() => ProcessFailed?.Invoke(this, new());
}
