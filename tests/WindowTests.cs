/// <summary>
/// Checks how the main window handles its queue. Jobs seeded with Ui.Reset are loaded at start.
/// Links are parsed and repeats dropped, and row and bulk buttons change job states. Filters and
/// search narrow the grid, preferences last from one run to the next, closing pauses jobs, and Show
/// in folder starts the explorer found first on PATH. Each test checks its result against
/// queue.json or preferences.json, or against the grid itself.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// age moves Created that many minutes into the past, so the seeded jobs get distinct creation
    /// times.
    /// </summary>
    static DownloadJob Job(string name, string state, int age = 0) => new() { Name = name, Url = "https://example.com/" + name, State = state, Created = DateTime.UtcNow.AddMinutes(-age) };
    static string Notice(MainWindow w) => Ui.Field<Label>(w, "notice").Text;
    static List<DownloadJob> Saved() => Storage.Read<List<DownloadJob>>("queue.json")!;
    static void Add(MainWindow w, string links)
    {
        Ui.Field<TextBox>(w, "urls").Text = links;
        Ui.Click(w, "Download / Fetch folder");
    }

    [Fact]
    public void StartBringsBackUnfinishedJobsPaused()
    {
        // At start, jobs left Downloading or Queued come back Paused, and a Completed job stays as
        // it is.
        Ui.Reset(Job("run", "Downloading"), Job("wait", "Queued"), Job("done", "Completed"));
        Ui.Run(w =>
        {
            // Ui.Cells keys rows by column 0, the job name. Column 2 holds the state and column 7
            // the detail text.
            Assert.Equal(new Dictionary<string, string> { ["run"] = "Paused", ["wait"] = "Paused", ["done"] = "Completed" }, Ui.Cells(w, 2));
            Assert.Equal("Ready to resume", Ui.Cells(w, 7)["wait"]);
        });
    }

    [Fact]
    public void AddLinksQueuesEachLinkOnce()
    {
        Ui.Reset();
        Ui.Run(w =>
        {
            // The junk word and the ftp link are dropped, and both https links become Queued jobs
            // in the order they were given.
            Add(w, "https://a.example/v1 junk\nftp://b.example/x https://b.example/v2");
            Assert.Equal(["https://a.example/v1", "https://b.example/v2"], Saved().Select(j => j.Url));
            Assert.All(Saved(), j => Assert.Equal("Queued", j.State));
            Add(w, "no link here");
            Assert.Equal("Paste a complete http:// or https:// link.", Notice(w));
            // A link that is already queued is not added again, so the count stays at 2.
            Add(w, "https://a.example/v1");
            Assert.Equal(2, Saved().Count);
        });
    }

    [Fact]
    public void LicenceInForceStartsNothing()
    {
        Ui.Reset();
        Ui.Run(async w =>
        {
            Add(w, "https://a.example/v1");
            // The delay gives the attempt to start time to run. The job must then still be Queued
            // and the notice must show the licence message. The row is keyed a.example, the host
            // of the link.
            await Task.Delay(300);
            Assert.Equal(Ui.Field<NovaLicense>(w, "license").Message, Notice(w));
            Assert.Equal("Queued", Ui.Cells(w, 2)["a.example"]);
        });
    }

    [Fact]
    public void RowActionsChangeStates()
    {
        Ui.Reset(Job("done", "Completed", 4), Job("failed", "Failed", 3), Job("paused", "Paused", 2), Job("queued", "Queued", 1));
        Ui.Run(w =>
        {
            string States() => string.Join(" ", Saved().OrderBy(j => j.Name).Select(j => j.State));
            Ui.Select(w, "failed");
            // States are sorted by name: done, failed, paused, queued. Retry turns the selected
            // failed job Queued.
            Ui.Click(w, "Resume / Retry");
            Assert.Equal("Completed Queued Paused Paused", States());
            // Pause acts on the failed job, which is still selected.
            Ui.Click(w, "Pause");
            Assert.Equal("Completed Paused Paused Paused", States());
            // Resume all and Pause all change every unfinished job and leave done Completed.
            Ui.Click(w, "Resume all");
            Assert.Equal("Completed Queued Queued Queued", States());
            Ui.Click(w, "Pause all");
            Assert.Equal("Completed Paused Paused Paused", States());
            Ui.Select(w, "paused");
            // Remove drops the selected paused job, and Clear completed drops done, so failed and
            // queued are left.
            Ui.Click(w, "Remove");
            Ui.Click(w, "Clear completed");
            Assert.Equal(["failed", "queued"], Saved().Select(j => j.Name).OrderBy(n => n));
        });
    }

    [Fact]
    public void FilterAndSearchNarrowTheGrid()
    {
        Ui.Reset(Job("alpha", "Completed"), Job("beta", "Failed"), Job("gamma", "Completed"));
        Ui.Run(w =>
        {
            // The failed job falls into none of the three counts.
            Assert.Equal("0 active  ·  0 queued  ·  2 completed", Ui.Field<Label>(w, "summary").Text);
            Ui.Field<ComboBox>(w, "filter").SelectedItem = "Completed";
            Assert.Equal(["alpha", "gamma"], Ui.Cells(w, 2).Keys.OrderBy(k => k));
            // GAM finds gamma within the Completed filter, so the search ignores case.
            Ui.Field<TextBox>(w, "search").Text = "GAM";
            Assert.Equal(["gamma"], Ui.Cells(w, 2).Keys);
        });
    }

    [Fact]
    public void PreferencesAreSavedAndReadBack()
    {
        Ui.Reset();
        Ui.Run(w =>
        {
            Ui.Find<NumericUpDown>(w).Value = 7;
            Ui.Find<CheckBox>(w, "Notify when done").Checked = false;
        });
        // Read between the two runs, so the values are checked on disk and not only in the window.
        Assert.Equal(7, Storage.Read<Preferences>("preferences.json")!.Concurrent);
        Ui.Run(w =>
        {
            Assert.Equal(7, Ui.Find<NumericUpDown>(w).Value);
            Assert.False(Ui.Find<CheckBox>(w, "Notify when done").Checked);
        });
    }

    [Fact]
    public void ClosingPausesAndSaves()
    {
        Ui.Reset();
        Ui.Run(w =>
        {
            Add(w, "https://a.example/v1 https://b.example/v2");
        });
        // Closing the window pauses both queued jobs and records that their partial files are kept
        // for resume.
        Assert.All(Saved(), j => Assert.Equal(("Paused", "Paused • partial file kept for resume"), (j.State, j.Detail)));
    }

    [Fact]
    public void ShowInFolderSelectsTheFileInExplorer()
    {
        var file = Path.Combine(Ui.Data, "my clip.mp4");
        var job = Job("clip", "Completed");
        job.FilePath = file;
        Ui.Reset(job);
        File.WriteAllText(file, "");
        Ui.Run(async w =>
        {
            Ui.Select(w, "clip");
            Ui.Click(w, "Show in folder");
            var log = Path.Combine(Ui.Data, "explorer.log");
            // Waits for explorer.log, which the explorer from stubs writes with its arguments. The
            // path is passed after /select, with its space kept.
            await Ui.Until(() => File.Exists(log));
            Assert.Equal("/select, " + file, File.ReadAllText(log).Trim());
        });
    }
}
