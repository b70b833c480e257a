using System.Diagnostics;
using System.Text;

namespace ImobiControl.Desktop.Tests;

public sealed class ProgramTests {
    private static readonly string Log = Path.Combine(AppContext.BaseDirectory, "desktop-smoke.log");

    private static int RunSmokeTest(Uri url) {
        File.WriteAllText(Settings.FilePath, $"[Sistema]\r\nURL={url}\r\nNome=Teste\r\n");
        File.Delete(Log);
        using Process process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "ImobiControl.Desktop.exe")}\" --smoke-test") { UseShellExecute = false })!;
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    [Fact]
    public void SmokeTestLogsTheTitleOrTheError() {
        using (PageServer server = new()) {
            Assert.Equal(0, RunSmokeTest(server.Url));
            Assert.Equal("WebView2 carregou: \"Página de teste\"", File.ReadAllText(Log));
        }
        Assert.Equal(1, RunSmokeTest(new($"http://127.0.0.1:{PageServer.FreePort()}/")));
        Assert.Contains("CannotConnect", File.ReadAllText(Log));
    }

    [Fact]
    public void StartWritesTheDefaultsAndEndsOnABadFile() {
        File.Delete(Settings.FilePath);
        Assert.Equal(new Uri(Settings.DefaultUrl), Settings.Load().Url);
        Assert.True(File.Exists(Settings.FilePath));
        File.WriteAllText(Settings.FilePath, "[Sistema]\r\nURL=ftp://servidor\r\nNome=Teste\r\n");
        try {
            string? text = Ui.MessageBoxText(() => typeof(Settings).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]));
            Assert.StartsWith("Informe URL=", text);
            Assert.Equal(1, Environment.ExitCode);
        } finally {
            Environment.ExitCode = 0;
        }
    }

    [Fact]
    public void SettingsParseRules() {
        Settings settings = Settings.Parse("\uFEFF[sistema]\r\n; comentário\r\n# URL=http://comentario\r\nurl = http://servidor:3335\r\nsem separador\r\n=vazio\r\n[Outra]\r\nURL=http://outra\r\n[Sistema]\r\nNome=Primeiro\r\nNOME= ImobiControl \r\n");
        Assert.Equal(new Uri("http://servidor:3335"), settings.Url);
        Assert.Equal("ImobiControl", settings.Name);
        foreach (string url in new[] { "", "URL=servidor\n", "URL=ftp://servidor\n", "URL=http://usuario:senha@servidor\n" })
            Assert.StartsWith("Informe URL=", Assert.Throws<FormatException>(() => Settings.Parse("[Sistema]\n" + url + "Nome=Teste")).Message);
        foreach (string name in new[] { "", "Nome= \n", "Nome=" + new string('x', 121) })
            Assert.StartsWith("Informe Nome", Assert.Throws<FormatException>(() => Settings.Parse("[Sistema]\nURL=https://servidor\n" + name)).Message);
    }

    internal static string SignerJob(string address) =>
        SignerLink.Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(address)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void SignerLinkRules() {
        Uri panel = new("http://servidor:3335/");
        string hash = new('a', 64), job = "http://servidor:3335/api/assinaturas/" + hash;
        bool Allowed(string link, string source = "http://SERVIDOR:3335/painel") => SignerLink.IsAllowed(link, source, panel);
        Assert.True(Allowed(SignerJob(job)));
        Assert.True(Allowed(SignerJob("http://servidor:3335/imob_1/api/assinaturas/" + hash) + "/"));
        Assert.False(Allowed("imobicontrol-assinar://outro/" + SignerJob(job).Substring(SignerLink.Prefix.Length)));
        Assert.False(Allowed(SignerJob(job), "http://servidor:3336/painel"));
        Assert.False(Allowed(SignerJob(job), "nao-absoluto"));
        foreach (string address in new[] { "http://outro:3335/api/assinaturas/" + hash, "http://usuario@servidor:3335/api/assinaturas/" + hash, job + "?x=1", job + "#x", job + "/mais", "http://servidor:3335/api/assinaturas/" + hash.ToUpperInvariant(), "http://servidor:3335/a/b/api/assinaturas/" + hash })
            Assert.False(Allowed(SignerJob(address)), address);
        Assert.False(Allowed(SignerLink.Prefix + "!!!"));
    }
}
