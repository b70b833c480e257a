/*
 * Loads the settings, then runs the main window until it closes. If loading fails with a format,
 * I/O or access error, it shows the message and exits with code 1 without opening any window.
 */
namespace ImobiControl.Desktop;

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        // This must run before any window is created, or WinForms throws.
        Application.SetCompatibleTextRenderingDefault(false);
        Settings settings;
        try { settings = Settings.Load(); }
        // A bad ImobiControl.ini, or one that cannot be read or written, ends the program.
        catch (Exception exception) when (exception is FormatException or IOException or UnauthorizedAccessException) {
            MessageBox.Show(exception.Message, "ImobiControl", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.ExitCode = 1;
            return;
        }
        // The smoke-test flag is set only when an argument exactly equals "--smoke-test".
        Application.Run(new MainWindow(settings, args.Contains("--smoke-test")));
    }
}
