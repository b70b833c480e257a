/*
 * Loads the desktop app's settings from an INI file beside the executable and returns the
 * validated server URL and display name. Load first writes a default file when none exists, so
 * Parse always gets a file's contents. Parse reads only the [Sistema] section and throws
 * FormatException when the URL or name is unusable.
 */
namespace ImobiControl.Desktop;

internal sealed record Settings(Uri Url, string Name)
{
    public const string DefaultUrl = "https://api.imobicontrol.example";
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "ImobiControl.ini");

    public static Settings Load()
    {
        if (!File.Exists(FilePath))
            File.WriteAllText(FilePath, "[Sistema]\r\nURL=" + DefaultUrl + "\r\nNome=ImobiControl\r\n", new System.Text.UTF8Encoding(false));
        return Parse(File.ReadAllText(FilePath, System.Text.Encoding.UTF8));
    }

    internal static Settings Parse(string text)
    {
        string? value = null, name = null; var system = false;
        foreach (var raw in text.Split('\n'))
        {
            // Trim removes the carriage return left by splitting CRLF text on '\n', and a byte
            // order mark on the first line is dropped.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || line[0] is ';' or '#') continue;
            // Each section header resets the flag, so keys count only inside [Sistema]. A repeated
            // key keeps its last value.
            if (line[0] == '[') { system = line.Equals("[Sistema]", StringComparison.OrdinalIgnoreCase); continue; }
            if (!system) continue;
            var separator = line.IndexOf('=');
            // A separator index below 1 skips lines with no '=' and lines such as "=x" that have
            // an empty key.
            if (separator < 1) continue;
            var key = line[..separator].Trim(); var parsed = line[(separator + 1)..].Trim();
            if (key.Equals("URL", StringComparison.OrdinalIgnoreCase)) value = parsed;
            if (key.Equals("Nome", StringComparison.OrdinalIgnoreCase)) name = parsed;
        }
        // A missing URL key leaves value null, which TryCreate rejects. The URL must be absolute,
        // http or https, and carry no user info.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url) || (url.Scheme is not "http" and not "https") || !string.IsNullOrEmpty(url.UserInfo))
            throw new FormatException("Informe URL=http://servidor:3335 ou uma URL HTTPS válida na seção [Sistema] do ImobiControl.ini.");
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120)
            throw new FormatException("Informe Nome com 1 a 120 caracteres na seção [Sistema] do ImobiControl.ini.");
        return new(url, name);
    }
}
