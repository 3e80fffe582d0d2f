/*
 * Drives the MEGA picker through MainWindow against the local server from stubs/MegaApi. Pasting a
 * folder link and pressing the download button opens a modal Choose from MEGA dialog. The tests
 * read its grid, path label, footer and download button through private fields, and raise grid
 * events by reflection. Picked files are closed into queued jobs, which are read back from
 * queue.json. FolderLinkAndListingRules uses no window: it checks how MegaFolderLink.Parse handles
 * old and new link forms and how MegaListing.Files filters a tree built by hand.
 */
using System.Reflection;

// The MEGA picker as MainWindow opens it for a pasted folder link, against the MEGA stand-in.
public class PickerTests(MegaShare mega) : IClassFixture<MegaShare>
{
    // Pastes the link, presses the button (its picker is modal, so the press is posted) and waits for the listing.
    static async Task<MegaPicker> Pick(MainWindow w, string link)
    {
        Ui.Field<TextBox>(w, "urls").Text = link;
        w.BeginInvoke(() => Ui.Click(w, "Download / Fetch folder"));
        // The wait ends on either a loaded Listing or the failure text in the path label, so a
        // link that fails still returns a picker.
        await Ui.Until(() => Ui.Open("Choose from MEGA") is MegaPicker p && (p.Listing != null || Ui.Field<Label>(p, "path").Text == "Could not open folder"));
        return (MegaPicker)Ui.Open("Choose from MEGA")!;
    }
    static DataGridView Grid(MegaPicker p) => Ui.Find<DataGridView>(p);
    /// <summary>
    /// Column 1 holds the shown name, and folder rows have a folder emoji in front. Joining the
    /// rows with commas lets one string comparison check both order and content.
    /// </summary>
    static string Rows(MegaPicker p) => string.Join(",", Grid(p).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value));
    static string Footer(MegaPicker p) => Ui.Field<Label>(p, "status").Text;
    // A user's click (or double-click) on a cell, as the grid raises it.
    static void Cell(MegaPicker p, string method, string name)
    {
        // EndsWith still matches a folder row despite its emoji prefix.
        var row = Grid(p).Rows.Cast<DataGridViewRow>().First(r => $"{r.Cells[1].Value}".EndsWith(name));
        // Makes the row current first, as a real click would.
        Grid(p).CurrentCell = row.Cells[0];
        // Calls the grid's protected OnCellContentClick or OnCellDoubleClick on column 0, which
        // raises the event the picker handles.
        typeof(DataGridView).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Grid(p), [new DataGridViewCellEventArgs(0, row.Index)]);
    }
    static async Task Close(MegaPicker p, string button)
    {
        Ui.Click(p, button);
        // Waits until the dialog has left OpenForms, so the next Pick cannot find this closed
        // picker.
        await Ui.Until(() => Ui.Open("Choose from MEGA") == null);
    }

    [Fact]
    public void PickedFilesBecomeQueuedMegaJobs()
    {
        Ui.Reset();
        Ui.Run(async w =>
        {
            // The second round picks the same two files again. The queue still holds exactly these
            // two jobs, so files that are already queued are not added twice.
            for (int round = 0; round < 2; round++)
            {
                var picker = await Pick(w, mega.FolderLink);
                Cell(picker, "OnCellContentClick", "one.mp4");
                Cell(picker, "OnCellContentClick", "three.mp4");
                Assert.Equal("Download selected (2)", Ui.Field<Button>(picker, "download").Text);
                await Close(picker, "Download selected (2)");
                var jobs = Storage.Read<List<DownloadJob>>("queue.json")!;
                Assert.Equal(["one.mp4", "three.mp4"], jobs.Select(j => j.Name));
                // Each file holds the text of its own relative path: Videos/one.mp4 is 14 bytes
                // and Videos/Extra/three.mp4 is 22.
                Assert.Equal(["14 B", "22 B"], jobs.Select(j => j.Size));
                Assert.All(jobs, j => Assert.Equal(("Queued", "Original file", "MEGA", true), (j.State, j.Quality, j.Platform, j.Url.EndsWith("/file/" + j.Mega!.NodeHandle))));
            }
        });
    }

    [Fact]
    public void BrowsingAndFilters()
    {
        Ui.Reset();
        Ui.Run(async w =>
        {
            var p = await Pick(w, mega.FolderLink);
            // The picker opens at the root with Videos only and Include subfolders on. It lists
            // the Videos folder row and the three video files from every depth, and hides big.bin
            // and notes.txt.
            Assert.Equal(("📁 Videos,one.mp4,three.mp4,two.mkv", "3 files shown  ·  0 selected  ·  0 B"), (Rows(p), Footer(p)));
            Cell(p, "OnCellDoubleClick", "Videos");
            Assert.Equal("📁 Extra,one.mp4,three.mp4,two.mkv", Rows(p));
            Cell(p, "OnCellDoubleClick", "Extra");
            Assert.Equal("three.mp4", Rows(p));
            // Parent goes up one level, from Extra to Videos.
            Ui.Click(p, "↑ Parent");
            Assert.Equal("Videos", Ui.Field<Label>(p, "path").Text);
            Ui.Click(p, "Root");
            // At the root, turning off Videos only adds big.bin and notes.txt. Turning off Include
            // subfolders then leaves only the root's own files.
            Ui.Find<CheckBox>(p, "Videos only").Checked = false;
            Assert.Equal("📁 Videos,big.bin,notes.txt,one.mp4,three.mp4,two.mkv", Rows(p));
            Ui.Find<CheckBox>(p, "Include subfolders").Checked = false;
            Assert.Equal("📁 Videos,big.bin,notes.txt", Rows(p));
            Ui.Find<CheckBox>(p, "Include subfolders").Checked = Ui.Find<CheckBox>(p, "Videos only").Checked = true;
            // Uppercase T matches three.mp4 and two.mkv, so the match ignores case. notes.txt also
            // contains t but stays hidden by Videos only, and the folder row stays.
            Ui.Field<TextBox>(p, "search").Text = "T";
            Assert.Equal("📁 Videos,three.mp4,two.mkv", Rows(p));
            Ui.Click(p, "Select all shown");
            Ui.Field<TextBox>(p, "search").Text = "";
            // The selection outlives the search: two.mkv (14 B) plus three.mp4 (22 B) makes 36 B.
            Assert.Equal("3 files shown  ·  2 selected  ·  36 B", Footer(p));
            Ui.Find<CheckBox>(p, "Show selected").Checked = true;
            // Show selected lists only the selected files, with no folder rows.
            Assert.Equal("three.mp4,two.mkv", Rows(p));
            // Clear empties the selection, so with Show selected still on no rows are left.
            Ui.Click(p, "Clear");
            Assert.Equal(("", "0 files shown  ·  0 selected  ·  0 B"), (Rows(p), Footer(p)));
            await Close(p, "Cancel");
        });
    }

    [Fact]
    public void LinksOpenTheirFolder()
    {
        Ui.Reset();
        Ui.Run(async w =>
        {
            var listing = await MegaService.FetchAsync(mega.FolderLink, default);
            string Id(string name) => listing.Nodes.Single(n => n.Name == name).Id;
            // A /folder/ tail opens that subfolder directly.
            var p = await Pick(w, mega.FolderLink + "/folder/" + Id("Extra"));
            Assert.Equal(("Extra", "three.mp4"), (Ui.Field<Label>(p, "path").Text, Rows(p)));
            await Close(p, "Cancel");
            p = await Pick(w, mega.FolderLink + "/file/" + Id("notes.txt"));
            // A /file/ tail opens the root with the linked file selected, and non-video files are
            // listed, so notes.txt can be seen.
            Assert.Equal(("📁 Videos,big.bin,notes.txt,one.mp4,three.mp4,two.mkv", "Download selected (1)"), (Rows(p), Ui.Field<Button>(p, "download").Text));
            await Close(p, "Cancel");
            // Swaps the last 22 characters, which are the key, for another key of the same length,
            // so the link parses but the listing cannot be decrypted.
            p = await Pick(w, mega.FolderLink[..^22] + new string('A', 22));
            Assert.Equal(("Could not open folder", "Could not decrypt the folder. Check the complete link and key."), (Ui.Field<Label>(p, "path").Text, Footer(p)));
            await Close(p, "Cancel");
        });
    }

    [Fact]
    public void FolderLinkAndListingRules()
    {
        const string key = "AAAAAAAAAAAAAAAAAAAAAA";
        Assert.Equal(new MegaFolderLink("AbCd-_12", key), MegaFolderLink.Parse("https://mega.nz/#F!AbCd-_12!" + key));
        Assert.Equal(new MegaFolderLink("AbCd-_12", key, "ZZZZZZZZ"), MegaFolderLink.Parse("https://www.mega.co.nz/#F!AbCd-_12!" + key + "!ZZZZZZZZ"));
        // Only the /file/ form sets the fourth value. The legacy third ! part makes a subfolder
        // handle and leaves it unset.
        Assert.Equal(new MegaFolderLink("AbCd-_12", key, "ZZZZZZZZ", true), MegaFolderLink.Parse("https://mega.nz/folder/AbCd-_12#" + key + "/file/ZZZZZZZZ"));
        // The cases in order: a host that is not MEGA, an extra ! part, a tail that is neither
        // /file/ nor /folder/, a path after the handle, a short handle, a 21-character key, and a
        // short subfolder handle.
        foreach (var (link, error) in new[] {
            ("https://example.com/folder/AbCd-_12#" + key, "Paste a complete public MEGA folder link."),
            ("https://mega.nz/#F!AbCd-_12!" + key + "!a!b", "Invalid folder link."),
            ("https://mega.nz/folder/AbCd-_12#" + key + "/files/ZZZZZZZZ", "Invalid subfolder link."),
            ("https://mega.nz/folder/AbCd-_12/x#" + key, "Invalid subfolder link."),
            ("https://mega.nz/folder/AbCd#" + key, "The folder identifier or decryption key is invalid."),
            ("https://mega.nz/folder/AbCd-_12#" + key[1..], "The folder identifier or decryption key is invalid."),
            ("https://mega.nz/folder/AbCd-_12#" + key + "/folder/ZZZ", "The folder identifier or decryption key is invalid.") })
            Assert.Equal(error, Assert.ThrowsAny<Exception>(() => MegaFolderLink.Parse(link)).Message);

        // Every node has size 1. Folders get an empty key and files get the key k.
        MegaNode Node(string id, string? parent, string name, bool folder = false) => new(id, parent, name, folder, 1, folder ? "" : "k");
        // x and y are each other's parent, a cycle that never reaches r. Recursing from x must
        // still end and find loop.mp4.
        var listing = new MegaListing("", "", "r", "r", null, [Node("r", null, "root", true), Node("a", "r", "A", true), Node("x", "y", "X", true), Node("y", "x", "Y", true),
            Node("1", "r", "clip.MP4"), Node("2", "r", "notes.txt"), Node("3", "a", "deep.mkv"), Node("4", "x", "loop.mp4")], 0);
        string Files(string folder, bool recursive, bool videos, string query) => string.Join(",", listing.Files(folder, recursive, videos, query).Select(n => n.Name).OrderBy(n => n));
        Assert.Equal("clip.MP4,notes.txt", Files("r", false, false, ""));
        Assert.Equal("clip.MP4,deep.mkv,notes.txt", Files("r", true, false, ""));
        // The video filter drops notes.txt and keeps clip.MP4 despite the uppercase extension.
        Assert.Equal("clip.MP4,deep.mkv", Files("r", true, true, ""));
        // The query CLIP matches clip.MP4, so the match ignores case.
        Assert.Equal("clip.MP4", Files("r", true, true, "CLIP"));
        Assert.Equal("loop.mp4", Files("x", true, true, ""));
    }
}
