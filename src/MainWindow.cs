/*
 * Hosts a web system inside a borderless WinForms window with a custom title bar, a status
 * toolbar, an error panel and an embedded WebView2 browser. The browser is set up once and then
 * only renavigated, whether by the first Shown event, the reload button, F5 or the retry button.
 * Page navigations and popups are filtered, signer links are launched externally, and JSON web
 * messages from the configured server drive PDF preview or direct printing. A smoke-test mode runs
 * the window invisibly, writes one result line to a log file and exits with a status code.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ImobiControl.Desktop;

/// <summary>
/// Draws its own frame, so dragging, double-click maximize, rounded corners and edge resizing are
/// all done here rather than by the system.
/// </summary>
internal sealed class MainWindow : Form {
    private readonly Settings settings;
    private readonly WebView2 browser = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(244, 246, 251) };
    private readonly Label status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(102, 119, 144), AutoEllipsis = true };
    private readonly Panel errorPanel = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 246, 251) };
    private readonly Label errorLabel = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(35), Font = new Font("Segoe UI", 12F), ForeColor = Color.FromArgb(46, 62, 91) };
    private readonly Button maximize;
    /// <summary>
    /// Set while InitializeOrReload runs so that overlapping reload triggers are dropped instead of
    /// starting a second setup.
    /// </summary>
    private bool initializing;
    private readonly bool smokeTest;
    /// <summary>
    /// Smoke-test deadline of 30 seconds; if no navigation result arrives first, the tick ends the
    /// run as a failure.
    /// </summary>
    private readonly System.Windows.Forms.Timer smokeTimer = new() { Interval = 30000 };
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint handle, int message, nint wParam, nint lParam);

    /// <summary>
    /// 62914560 bytes is 60 MiB, the largest decoded PDF accepted from a web message.
    /// </summary>
    private const int MaxPrintBytes = 62914560;
    /// <summary>
    /// 20971520 characters is 20 MiB, the largest HTML accepted for direct printing.
    /// </summary>
    private const int MaxHtmlChars = 20971520;
    /// <summary>
    /// Guards direct printing so that a second print request arriving while one is rendering or
    /// printing is ignored.
    /// </summary>
    private bool printing;

    public MainWindow(Settings settings, bool smokeTest = false) {
        this.settings = settings;
        this.smokeTest = smokeTest;
        Text = settings.Name;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(860, 600);
        Size = new Size(1360, 900);
        BackColor = GradientPanel.End;
        Padding = new Padding(6);
        DoubleBuffered = true;
        ResizeRedraw = true;
        // In smoke mode the window still gets shown, which the Shown handler needs, but it stays
        // invisible and off the taskbar.
        if (smokeTest) {
            ShowInTaskbar = false;
            Opacity = 0;
        }
        using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ImobiControl.Desktop.Assets.ImobiControl.ico")!)
        Icon = new Icon(iconStream);

        GradientPanel title = new() { Dock = DockStyle.Top, Height = 52 };
        FlowLayoutPanel controls = new() { Dock = DockStyle.Right, Width = 150, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
        controls.Controls.Add(TitleButton("—", "Minimizar", () => WindowState = FormWindowState.Minimized));
        maximize = TitleButton("□", "Maximizar ou restaurar", ToggleMaximize);
        controls.Controls.Add(maximize);
        Button close = TitleButton("✕", "Fechar", Close);
        close.FlatAppearance.MouseOverBackColor = Color.FromArgb(185, 61, 77);
        controls.Controls.Add(close);
        PictureBox logo = new() { Dock = DockStyle.Left, Width = 56, SizeMode = PictureBoxSizeMode.Zoom, Padding = new Padding(10), BackColor = Color.Transparent };
        // The decoded image is copied into a new Bitmap so both the resource stream and the source
        // image can be disposed right away.
        using (Stream logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ImobiControl.Desktop.Assets.brand.png")!)
        using (Image source = Image.FromStream(logoStream)) logo.Image = new Bitmap(source);
        Label titleText = new() { Text = settings.Name, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 11F), AutoEllipsis = true };
        title.Controls.Add(titleText);
        title.Controls.Add(logo);
        title.Controls.Add(controls);
        // A left press on the title bar, its text or its logo moves the window. A double click
        // toggles maximize instead, and other presses go through the native ReleaseCapture and
        // SendMessage pair.
        foreach (Control drag in new Control[] { title, titleText, logo }) drag.MouseDown += (_, e) => {
            if (e.Button != MouseButtons.Left) return;
            if (e.Clicks == 2) ToggleMaximize(); else { ReleaseCapture(); SendMessage(Handle, 0xA1, 0x2, 0); }
        };

        Panel toolbar = new() { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(12, 0, 8, 0), BackColor = Color.FromArgb(237, 242, 250) };
        Button reload = new() { Text = "Recarregar  ↻", Dock = DockStyle.Right, Width = 120, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F), ForeColor = Color.FromArgb(41, 85, 166), AccessibleName = "Recarregar sistema" };
        reload.FlatAppearance.BorderSize = 0;
        reload.Click += async (_, _) => await InitializeOrReload();
        toolbar.Controls.Add(status);
        toolbar.Controls.Add(reload);

        // The fill panel is added before the toolbar and the title bar so that it docks last and
        // takes only the space they leave.
        Panel content = new() { Dock = DockStyle.Fill, BackColor = browser.DefaultBackgroundColor };
        Button retry = new() { Text = "Tentar novamente", Dock = DockStyle.Bottom, Height = 48, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(41, 85, 166), ForeColor = Color.White };
        retry.Click += async (_, _) => await InitializeOrReload();
        errorPanel.Controls.Add(errorLabel);
        errorPanel.Controls.Add(retry);
        content.Controls.Add(browser);
        content.Controls.Add(errorPanel);
        errorPanel.Visible = false;
        Controls.Add(content);
        Controls.Add(toolbar);
        Controls.Add(title);

        // The timer starts before setup so that a hang while creating the WebView2 environment
        // still counts toward the 30-second limit.
        Shown += async (_, _) => { if (smokeTest) smokeTimer.Start(); await InitializeOrReload(); };
        smokeTimer.Tick += (_, _) => FinishSmoke(false, "Tempo de navegação excedido.");
        Resize += (_, _) => UpdateShape();
        // Disposes the timer, the browser and the logo's Bitmap copy, which the form does not
        // otherwise own.
        FormClosed += (_, _) => { smokeTimer.Dispose(); browser.Dispose(); logo.Image?.Dispose(); };
        // Lets the form see F5 before focused child controls do.
        KeyPreview = true;
        KeyDown += async (_, e) => { if (e.KeyCode == Keys.F5) { e.Handled = true; await InitializeOrReload(); } };
    }

    /// <summary>
    /// Builds a 50×50 flat caption button that runs the given action on click. It is used for the
    /// minimize, maximize and close buttons.
    /// </summary>
    private Button TitleButton(string text, string accessibleName, Action action) {
        Button button = new() { Text = text, AccessibleName = accessibleName, Width = 50, Height = 50, FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent, ForeColor = Color.White, Margin = Padding.Empty, Font = new Font("Segoe UI", 13F), TabStop = true };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(66, 91, 136);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// On the first call it creates the WebView2 environment, applies settings and attaches every
    /// event handler inside the null check, so handlers are wired exactly once. Every later call
    /// only navigates to the configured URL again. The flag is cleared in finally, so a failed
    /// attempt can be retried.
    /// </summary>
    private async Task InitializeOrReload() {
        if (initializing || IsDisposed) return;
        initializing = true;
        try {
            errorPanel.Visible = false; browser.Visible = true; status.Text = "Conectando ao sistema…";
            if (browser.CoreWebView2 is null) {
                // Browser profile data lives under the user's local application data, in the
                // ImobiControl\WebView2 folder.
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImobiControl", "WebView2");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userData);
                // Re-checked after each await because the form can be closed while setup is
                // pending.
                if (IsDisposed) return;
                await browser.EnsureCoreWebView2Async(environment);
                if (IsDisposed || browser.CoreWebView2 is null) return;
                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                // Before any page script runs, exposes a frozen object that tells the web app
                // desktop PDF printing and direct printing are available.
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.imobiControlDesktop=Object.freeze({imprimirPdf:true,imprimirDireto:true});");
                browser.CoreWebView2.WebMessageReceived += OnWebMessage;
                // Signer links are cancelled and handed to LaunchSigner later through BeginInvoke,
                // with the current page address captured first. Any target that is not an absolute
                // http or https URI is cancelled outright.
                browser.CoreWebView2.NavigationStarting += (_, e) => {
                    if (SignerLink.IsSigner(e.Uri)) {
                        e.Cancel = true;
                        string source = browser.CoreWebView2.Source;
                        string uri = e.Uri;
                        BeginInvoke(new Action(() => LaunchSigner(uri, source)));
                        return;
                    }
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? target) || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)) {
                        e.Cancel = true;
                        return;
                    }
                    status.Text = "Carregando…";
                };
                browser.CoreWebView2.NavigationCompleted += async (_, e) => {
                    // A cancelled navigation, such as one stopped by the NavigationStarting
                    // handler, restores the connected status instead of showing the error panel.
                    if (!e.IsSuccess && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) {
                        status.Text = $"Conectado • {settings.Url.Host}";
                        return;
                    }
                    if (e.IsSuccess) {
                        status.Text = $"Conectado • {settings.Url.Host}";
                        if (smokeTest) FinishSmoke(true, "WebView2 carregou: " + await browser.CoreWebView2.ExecuteScriptAsync("document.title"));
                    } else ShowError($"Não foi possível acessar {settings.Url}\n\nVerifique se o servidor Node.js está em execução e confira a URL no ImobiControl.ini.\n\nDetalhe: {e.WebErrorStatus}");
                };
                // Setting Handled stops WebView2 from opening its own popup window. Each request
                // is then hosted in a print window, passed to the signer, opened in the default
                // browser if it is http or https, or else dropped.
                browser.CoreWebView2.NewWindowRequested += async (_, e) => {
                    e.Handled = true;
                    // The deferral keeps the page's window.open pending until the PrintWindow
                    // browser is ready. Its CoreWebView2 is created from this browser's
                    // environment and then assigned as the new window.
                    if (e.Uri == "about:blank#imobicontrol-print") {
                        using (e.GetDeferral()) {
                            PrintWindow? window = null;
                            try {
                                window = new PrintWindow(settings.Name, Icon!);
                                window.Show(this);
                                await window.Browser.EnsureCoreWebView2Async(browser.CoreWebView2.Environment);
                                if (IsDisposed || window.IsDisposed) return;
                                window.Configure();
                                e.NewWindow = window.Browser.CoreWebView2;
                            } catch (Exception exception) {
                                window?.Dispose();
                                status.Text = exception.Message;
                            }
                        }
                        return;
                    }
                    if (SignerLink.IsSigner(e.Uri)) {
                        string source = browser.CoreWebView2.Source;
                        string uri = e.Uri;
                        BeginInvoke(new Action(() => LaunchSigner(uri, source)));
                        return;
                    }
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? external) && (external.Scheme == Uri.UriSchemeHttp || external.Scheme == Uri.UriSchemeHttps)) {
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(external.AbsoluteUri) { UseShellExecute = true }); }
                        catch (Exception exception) { status.Text = exception.Message; }
                    }
                };
                browser.CoreWebView2.ProcessFailed += (_, _) => ShowError("O navegador interno foi interrompido. Feche e abra novamente o aplicativo.");
            }
            // Reached both on first setup and on every reload, so each call ends with a fresh
            // navigation to the configured URL.
            browser.CoreWebView2.Navigate(settings.Url.AbsoluteUri);
        } catch (WebView2RuntimeNotFoundException) {
            // Shown when no WebView2 runtime is installed.
            ShowError("Microsoft Edge WebView2 Runtime não encontrado.\n\nInstale o WebView2 Evergreen Runtime da Microsoft e abra novamente o sistema.\nhttps://developer.microsoft.com/microsoft-edge/webview2/");
        } catch (Exception exception) {
            if (!IsDisposed) ShowError("Não foi possível abrir o navegador interno.\n\n" + exception.Message);
        } finally {
            initializing = false;
        }
    }

    /// <summary>
    /// Accepts messages only from pages whose scheme, host and port match the configured URL,
    /// compared case-insensitively. Type "imprimir-pdf" needs a base64 "pdf" field and may carry a
    /// "direto" true flag and an integer "pagina". Type "imprimir-html" needs an "html" field and
    /// always prints directly. Any other type is ignored.
    /// </summary>
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
        if (IsDisposed || browser.CoreWebView2 is null) return;
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? source) || !string.Equals(source.GetLeftPart(UriPartial.Authority), settings.Url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)) return;
        byte[]? pdf = null;
        string? html = null;
        int page = 0;
        string title;
        bool direct;
        try {
            using JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("tipo", out JsonElement type)) return;
            string? kind = type.ValueKind == JsonValueKind.String ? type.GetString() : null;
            if (kind == "imprimir-pdf") {
                string encoded = root.GetProperty("pdf").GetString() ?? "";
                // Caps the base64 text before decoding. Here (62914560 / 3 + 1) × 4 = 83886084
                // characters, the longest encoding a 60 MiB payload can need.
                if (encoded.Length > (MaxPrintBytes / 3 + 1) * 4) throw new InvalidDataException("O documento é grande demais para impressão.");
                pdf = Convert.FromBase64String(encoded);
                // The decoded bytes must start with the five-byte PDF header, '%PDF-'.
                if (pdf.Length < 5 || pdf[0] != '%' || pdf[1] != 'P' || pdf[2] != 'D' || pdf[3] != 'F' || pdf[4] != '-') throw new InvalidDataException("O arquivo recebido não é um PDF.");
                direct = root.TryGetProperty("direto", out JsonElement printer) && printer.ValueKind == JsonValueKind.True;
                if (root.TryGetProperty("pagina", out JsonElement number) && number.ValueKind == JsonValueKind.Number && number.TryGetInt32(out int selected)) page = selected;
            } else if (kind == "imprimir-html") {
                html = root.GetProperty("html").GetString() ?? "";
                if (html.Length == 0 || html.Length > MaxHtmlChars) throw new InvalidDataException("A ficha é grande demais para impressão.");
                direct = true;
            } else {
                return;
            }
            // Uses "titulo" when it is a string, otherwise the application name.
            title = root.TryGetProperty("titulo", out JsonElement titleElement) && titleElement.ValueKind == JsonValueKind.String ? titleElement.GetString()! : settings.Name;
        } catch (Exception exception) when (exception is System.Text.Json.JsonException or FormatException or InvalidDataException or KeyNotFoundException or InvalidOperationException) {
            MessageBox.Show(this, "Não foi possível imprimir o documento.\n\n" + exception.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Only the PDF path can leave direct false, so pdf is set whenever the preview window is
        // opened.
        if (!direct) {
            try { await PrintWindow.ShowPdf(this, settings.Name + " — " + title, Icon!, browser.CoreWebView2.Environment, pdf); }
            catch (Exception exception) { if (!IsDisposed) MessageBox.Show(this, "Não foi possível abrir a janela de impressão.\n\n" + exception.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            return;
        }
        if (printing) return;
        printing = true;
        try {
            // HTML requests are first rendered to a PDF with the browser's environment and the
            // configured URL, then sent to the same printer path as PDF requests.
            pdf ??= await HtmlPdf.Render(browser.CoreWebView2.Environment, settings.Url, html!);
            if (!IsDisposed) await PdfPrinter.Print(this, settings.Name + " — " + title, pdf, page);
        } catch (Exception exception) {
            if (!IsDisposed) MessageBox.Show(this, "Não foi possível imprimir o documento.\n\n" + exception.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } finally {
            printing = false;
        }
    }

    /// <summary>
    /// Runs outside the navigation event through BeginInvoke. A link that SignerLink.IsAllowed
    /// rejects for this page and server is refused with a message. An allowed link is opened
    /// through the shell, and failures tell the user how to install the signer.
    /// </summary>
    private void LaunchSigner(string uri, string source) {
        if (IsDisposed) return;
        if (!SignerLink.IsAllowed(uri, source, settings.Url)) {
            MessageBox.Show(this, "O endereço de assinatura não pertence ao servidor do ImobiControl configurado.", "Assinatura digital", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception exception) {
            MessageBox.Show(this, "Não foi possível abrir o assinador do ImobiControl. Baixe-o pelo link do visualizador (Baixar assinador para Windows) e execute Instalar.cmd.\n\n" + exception.Message, "Assinatura digital", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Swaps the browser for the error panel and brings it to the front. In smoke mode it also ends
    /// the run as a failure with the same message.
    /// </summary>
    private void ShowError(string message) {
        status.Text = "Conexão indisponível"; errorLabel.Text = message; browser.Visible = false; errorPanel.Visible = true; errorPanel.BringToFront();
        if (smokeTest) FinishSmoke(false, message);
    }

    /// <summary>
    /// Stops the timer, writes the message to desktop-smoke.log beside the executable, sets exit
    /// code 0 on success or 1 on failure, and closes the window.
    /// </summary>
    private void FinishSmoke(bool success, string message) {
        smokeTimer.Stop();
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "desktop-smoke.log"), message);
        Environment.ExitCode = success ? 0 : 1;
        Close();
    }

    private void ToggleMaximize() {
        // Limits the maximized bounds to the working area of the screen the window is on, so the
        // borderless window fills that area rather than the whole monitor.
        MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
    }

    /// <summary>
    /// Called on every resize and once the handle exists. It updates the maximize glyph, removes
    /// the region when maximized and otherwise clips the window to rounded corners. The old region
    /// is disposed only after the new one is assigned.
    /// </summary>
    private void UpdateShape() {
        if (Width < 1 || Height < 1) return;
        maximize.Text = WindowState == FormWindowState.Maximized ? "❐" : "□";
        Region? previous = Region;
        if (WindowState == FormWindowState.Maximized) Region = null;
        else {
            // The corner size scales with DPI: 22 at 96 DPI, 33 at 144 DPI.
            float radius = 22F * CurrentAutoScaleDimensions.Width / 96F;
            using System.Drawing.Drawing2D.GraphicsPath path = new();
            path.AddArc(0, 0, radius, radius, 180, 90);
            path.AddArc(Width - radius, 0, radius, radius, 270, 90);
            path.AddArc(Width - radius, Height - radius, radius, radius, 0, 90);
            path.AddArc(0, Height - radius, radius, radius, 90, 90);
            path.CloseFigure();
            Region = new Region(path);
        }
        previous?.Dispose();
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        UpdateShape();
    }

    /// <summary>
    /// Paints a horizontal gradient from GradientPanel.Start to End behind the padding that frames
    /// the content. It is skipped at zero size, where no gradient brush can be built from the
    /// rectangle.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
        if (ClientSize.Width < 1 || ClientSize.Height < 1) return;
        using System.Drawing.Drawing2D.LinearGradientBrush brush = new(ClientRectangle, GradientPanel.Start, GradientPanel.End, 0F);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }

    /// <summary>
    /// Only in the normal window state, this reports pointer positions within the border band as
    /// resize edges so the borderless window can be resized.
    /// </summary>
    protected override void WndProc(ref Message m) {
        const int wmNcHitTest = 0x84;
        const int htLeft = 10, htRight = 11, htTop = 12, htTopLeft = 13, htTopRight = 14;
        const int htBottom = 15, htBottomLeft = 16, htBottomRight = 17;
        if (m.Msg == wmNcHitTest && WindowState == FormWindowState.Normal) {
            // The pointer's screen coordinates are packed into the low and high 16 bits of LParam.
            // They are read as signed shorts so that negative positions on monitors left of or
            // above the primary monitor stay correct.
            Point point = PointToClient(new Point((short)(m.LParam.ToInt64() & 0xffff), (short)((m.LParam.ToInt64() >> 16) & 0xffff)));
            // The band is at least 6 pixels and grows with DPI, for example 12 pixels at 192 DPI.
            int border = Math.Max(6, (int)CurrentAutoScaleDimensions.Width * 6 / 96);
            bool left = point.X < border, right = point.X >= Width - border, top = point.Y < border, bottom = point.Y >= Height - border;
            // Corners are tested before single edges, so a point inside both the top and left
            // bands resizes diagonally. A result of 0 means the point is inside the band-free area
            // and falls through to the default handling.
            int hit = top && left ? htTopLeft : top && right ? htTopRight : bottom && left ? htBottomLeft : bottom && right ? htBottomRight : left ? htLeft : right ? htRight : top ? htTop : bottom ? htBottom : 0;
            if (hit != 0) {
                m.Result = (nint)hit;
                return;
            }
        }
        base.WndProc(ref m);
    }
}
