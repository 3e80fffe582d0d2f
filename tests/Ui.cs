using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives MainWindow as Program runs it: shown on an STA thread with a Windows Forms message loop.
static class Ui
{
    // Storage and the stand-ins write below XDG_DATA_HOME under Mono: a temporary folder. The
    // stand-ins in stubs/ come first on PATH, as the README's start command has them.
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "nova-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static Ui()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public static void Reset(params DownloadJob[] queue)
    {
        if (Directory.Exists(Data)) Directory.Delete(Data, true);
        if (queue.Length > 0) Storage.Write("queue.json", queue.ToList());
    }

    // Mono's Windows Forms wants one UI thread: every window of the tests runs on this one.
    static readonly BlockingCollection<Action> Work = [];
    static readonly Thread UiThread = Start();
    static Thread Start()
    {
        var thread = new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    // Runs a MainWindow as Program does, closes the licence prompt it opens, runs body, then closes the window.
    public static void Run(Func<MainWindow, Task> body)
    {
        Exception? error = null;
        var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var window = new MainWindow();
            window.Load += async (_, _) =>
            {
                try { await Until(() => Open("Activate Nova Pro") != null); Open("Activate Nova Pro")!.Close(); await Task.Delay(100); await body(window); }
                catch (Exception e) { error = e; }
                // A modal dialog left open would keep the window from closing.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != window).ToArray()) dialog.Close();
                await Until(() => Application.OpenForms.Count == 1);
                window.Close();
            };
            Application.Run(window);
            done.Set();
        });
        if (!done.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static void Run(Action<MainWindow> body) => Run(w => { body(w); return Task.CompletedTask; });

    public static Form? Open(string title) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title);
    // Yields at least once, so a modal dialog that was just closed has ended its loop.
    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        do { if (DateTime.Now > end) throw new TimeoutException(); await Task.Delay(50); } while (!done());
    }
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    public static T Find<T>(Control root, string? text = null) where T : Control => All(root).OfType<T>().First(c => text == null || c.Text == text);
    public static void Click(Control root, string text) => Find<Button>(root, text).PerformClick();
    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    public static object? Property(object o, string name) => o.GetType().GetProperty(name)!.GetValue(o);
    // Column 0 of a grid row against the cell at column.
    public static Dictionary<string, string> Cells(Control root, int column) =>
        Find<DataGridView>(root).Rows.Cast<DataGridViewRow>().ToDictionary(r => $"{r.Cells[0].Value}", r => $"{r.Cells[column].Value}");
    public static void Select(Control root, string name)
    {
        var grid = Find<DataGridView>(root);
        grid.ClearSelection();
        grid.Rows.Cast<DataGridViewRow>().First(r => $"{r.Cells[0].Value}" == name).Selected = true;
    }
}
