using System.Reflection;
using Microsoft.Web.WebView2.Core;

namespace ImobiControl.Desktop.Tests;

public sealed class MainWindowTests {
    [Fact]
    public void BrowseConnectsCancelsOtherSchemesAndShowsACrash() {
        using PageServer server = new();
        using MainWindow window = Ui.OpenConnected(server);
        CoreWebView2 core = Ui.Core(window);
        CoreWebView2NavigationCompletedEventArgs? completed = null;
        core.NavigationCompleted += (_, e) => completed = e;
        core.Navigate("ftp://127.0.0.1/arquivo");
        Ui.WaitFor(() => completed is not null);
        Assert.Equal(CoreWebView2WebErrorStatus.OperationCanceled, completed!.WebErrorStatus);
        Assert.False(Ui.Field<Panel>(window, "errorPanel").Visible);
        Assert.Equal("Conectado • 127.0.0.1", Ui.Status(window));
        core.SimulateProcessFailed();
        Assert.True(Ui.Field<Panel>(window, "errorPanel").Visible);
        Assert.StartsWith("O navegador interno foi interrompido", Ui.Field<Label>(window, "errorLabel").Text);
    }

    [Fact]
    public void TitleBarDragsAndMaximizesAndTheEdgesResize() {
        using PageServer server = new();
        using MainWindow window = Ui.OpenConnected(server);
        // The edges answer the resize hit test: the top-left corner is HTTOPLEFT (13).
        System.Drawing.Point corner = window.PointToScreen(new(1, 1));
        object[] hitTest = [Message.Create(window.Handle, 0x84, IntPtr.Zero, (IntPtr)((corner.Y << 16) | corner.X))];
        typeof(MainWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, hitTest);
        Assert.Equal((IntPtr)13, ((Message)hitTest[0]).Result);
        Assert.NotNull(window.Region);
        GradientPanel title = window.Controls.OfType<GradientPanel>().Single();
        MethodInfo mouseDown = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // A single click starts the drag through user32; a double click maximizes to the working
        // area (Xvfb has no window manager to carry it out).
        mouseDown.Invoke(title, [new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0)]);
        mouseDown.Invoke(title, [new MouseEventArgs(MouseButtons.Left, 2, 10, 10, 0)]);
        Assert.Equal(Screen.FromHandle(window.Handle).WorkingArea, typeof(Form).GetProperty("MaximizedBounds", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window));
    }

    [Fact]
    public void ErrorScreenThenRetryLoadsAgain() {
        int port = PageServer.FreePort();
        using MainWindow window = Ui.Open(new($"http://127.0.0.1:{port}/"));
        Panel errorPanel = Ui.Field<Panel>(window, "errorPanel");
        Ui.WaitFor(() => errorPanel.Visible);
        Assert.Equal("Conexão indisponível", Ui.Status(window));
        Assert.EndsWith("Detalhe: CannotConnect", Ui.Field<Label>(window, "errorLabel").Text);
        using PageServer server = new(port);
        errorPanel.Controls.OfType<Button>().Single(button => button.Text == "Tentar novamente").PerformClick();
        Ui.WaitFor(() => Ui.Status(window) == "Conectado • 127.0.0.1");
        Assert.False(errorPanel.Visible);
        // F5 loads again, and finds the server gone.
        server.Dispose();
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, [new KeyEventArgs(Keys.F5)]);
        Ui.WaitFor(() => errorPanel.Visible);
    }

    [Fact]
    public void NoBrowserRuntimeShowsTheInstallHint() {
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);
        try {
            using MainWindow window = Ui.Open(new("http://127.0.0.1:3335/"));
            Ui.WaitFor(() => Ui.Field<Label>(window, "errorLabel").Text.StartsWith("Microsoft Edge WebView2 Runtime não encontrado."));
        } finally {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
        }
    }

    [Fact]
    public void SignerLinksReachTheLaunchOrAreRefused() {
        using PageServer server = new();
        using MainWindow window = Ui.OpenConnected(server);
        CoreWebView2 core = Ui.Core(window);
        string hash = new('a', 64), link = ProgramTests.SignerJob(server.Url + "api/assinaturas/" + hash);
        // Mono cannot hand a URL to the system, so an allowed launch ends in the failure message.
        Assert.StartsWith("Não foi possível abrir o assinador do ImobiControl.", Ui.MessageBoxText(() => core.Navigate(link), 10));
        Assert.False(Ui.Field<Panel>(window, "errorPanel").Visible);
        Assert.Equal("Conectado • 127.0.0.1", Ui.Status(window));
        Assert.StartsWith("Não foi possível abrir o assinador do ImobiControl.", Ui.MessageBoxText(() => core.SimulateWindowOpenAsync(link), 10));
        Assert.Equal("O endereço de assinatura não pertence ao servidor do ImobiControl configurado.", Ui.MessageBoxText(() => core.Navigate(ProgramTests.SignerJob("http://outro:3335/api/assinaturas/" + hash)), 10));
        Task<CoreWebView2?> external = core.SimulateWindowOpenAsync("https://localhost/externo");
        Assert.Null(external.Result);
        Assert.NotEqual("Conectado • 127.0.0.1", Ui.Status(window));
        Assert.Empty(Application.OpenForms.OfType<PrintWindow>());
    }
}
