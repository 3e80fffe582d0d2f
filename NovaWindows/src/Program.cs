/*
 * Runs the main window on an STA thread, exits with a notice if the named local mutex shows
 * another copy in this session, and shows UI-thread exceptions in a message box.
 */
namespace NovaWindows;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        using Mutex mutex = new(initiallyOwned: true, @"Local\NovaDownloader", out bool firstInstance);
        if (!firstInstance)
        {
            MessageBox.Show("Nova is already running. Open it from the taskbar or notification area.", "Nova Downloader");
            return;
        }
        ApplicationConfiguration.Initialize();
        Application.ThreadException += (_, e) =>
        {
            MessageBox.Show(e.Exception.Message, "Nova Downloader");
        };
        Application.Run(new MainWindow());
    }
}
