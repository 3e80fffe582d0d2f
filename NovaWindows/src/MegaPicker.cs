/*
 * Fetches the listing behind one link, then lets the user browse its folders and tick files in a
 * grid before closing with OK. LoadFolder fills Listing and an id-keyed index. After that, every
 * filter change, navigation step or selection action goes through Render, which rebuilds the grid
 * from the current folder and the filter controls, and through UpdateFooter, which recomputes
 * counts, the total size and the download button state. Ticked file ids live in a set that
 * survives re-rendering, and the caller reads the chosen nodes back through Selection. The
 * cancellation source is passed to the fetch, cancelled when the form starts closing and disposed
 * once it has closed.
 */
using Nova;
using System.Linq;

namespace NovaWindows;

/// <summary>Modal folder browser for a MEGA file or folder link.</summary>
public sealed class MegaPicker : Form
{
    private readonly string link;
    /// <summary>
    /// Called on every footer update, so the shown destination follows any change made through
    /// chooseFolder.
    /// </summary>
    private readonly Func<string> destination;
    private readonly Action<IWin32Window> chooseFolder;
    private readonly CancellationTokenSource cancellation = new();
    private readonly DataGridView grid = Theme.Grid();
    private readonly Button download;
    private readonly Button up;
    private readonly Button retry;
    /// <summary>
    /// Ids of ticked files; kept across renders and navigation, so a selection can span folders,
    /// but cleared on every load.
    /// </summary>
    private readonly HashSet<string> selected = [];
    private readonly TextBox search = new() { Width = 260, PlaceholderText = "Search videos" };
    private readonly CheckBox videos = new() { Text = "Videos only", Checked = true, AutoSize = true };
    private readonly CheckBox recursive = new() { Text = "Include subfolders", Checked = true, AutoSize = true };
    private readonly CheckBox selectedOnly = new() { Text = "Show selected", AutoSize = true };
    private readonly Label path = Theme.Label("Fetching folder…", 13, true);
    private readonly Label status = Theme.Label("", 10);
    private readonly Label saveTo = Theme.Label("");
    /// <summary>
    /// Id of the folder being shown; empty until a listing arrives.
    /// </summary>
    private string current = "";
    /// <summary>
    /// Nodes currently in the grid in row order, folders first; "Select all shown" and the footer's
    /// file count read it.
    /// </summary>
    private List<MegaNode> visible = [];
    /// <summary>
    /// Set while Render rebuilds rows, so the CellValueChanged handler ignores values written by
    /// Render rather than by the user.
    /// </summary>
    private bool rendering;
    /// <summary>
    /// Replaced on each successful load; ToDictionary throws on a duplicate id, which ends up in
    /// LoadFolder's error branch.
    /// </summary>
    private Dictionary<string, MegaNode> index = new();

    public MegaPicker(string link, Func<string> destination, Action<IWin32Window> chooseFolder)
    {
        this.link = link;
        this.destination = destination;
        this.chooseFolder = chooseFolder;
        Text = "Choose from MEGA";
        ClientSize = new(940, 650);
        MinimumSize = new(860, 560);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ForeColor = Color.White;
        Font = new("Segoe UI", 10);

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new(20)
        };
        Controls.Add(layout);
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 37));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.Controls.Add(Theme.Label("Choose from MEGA", 24, true), 0, 0);

        FlowLayoutPanel nav = Theme.Row();
        // Render disables this at the root; the lookup also covers a current folder that is
        // missing or has no parent.
        up = Theme.Button("↑ Parent", () => { if (index.TryGetValue(current, out MegaNode? node) && node.Parent != null) Navigate(node.Parent); }, false);
        nav.Controls.Add(up);
        // Does nothing until a listing has loaded.
        nav.Controls.Add(Theme.Button("Root", () => { if (Listing != null) Navigate(Listing.RootId); }, false));
        nav.Controls.Add(path);
        // Refresh reloads from scratch, dropping the selection and returning to the listing's
        // starting folder.
        retry = Theme.Button("Refresh", async () => await LoadFolder(), false);
        nav.Controls.Add(retry);
        layout.Controls.Add(nav, 0, 1);

        FlowLayoutPanel filter = Theme.Row();
        filter.Controls.Add(search);
        filter.Controls.Add(videos);
        filter.Controls.Add(recursive);
        filter.Controls.Add(selectedOnly);
        filter.Controls.Add(Theme.Button("Select all shown", () =>
        {
            // Only file rows are added, since folders can never be selected.
            foreach (MegaNode node in visible.Where(n => !n.IsFolder)) selected.Add(node.Id);
            Render();
        }, false));
        filter.Controls.Add(Theme.Button("Clear", () => { selected.Clear(); Render(); }, false));
        layout.Controls.Add(filter, 0, 2);
        search.TextChanged += (_, _) => Render();
        videos.CheckedChanged += (_, _) => Render();
        recursive.CheckedChanged += (_, _) => Render();
        selectedOnly.CheckedChanged += (_, _) => Render();

        // The themed grid is read-only by default; it is opened here so the checkbox column can be
        // edited while the text columns stay read-only.
        grid.ReadOnly = false;
        grid.MultiSelect = false;
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "selected", HeaderText = "", FillWeight = 5 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "Video / file (double-click a folder to open)", FillWeight = 65, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "folder", HeaderText = "Folder", FillWeight = 20, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "size", HeaderText = "Size", FillWeight = 10, ReadOnly = true });
        // Commits a tick at once, so CellValueChanged fires on the click instead of when the cell
        // loses focus.
        grid.CurrentCellDirtyStateChanged += (_, _) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Mono never raises CurrentCellDirtyStateChanged for a checkbox; ending the edit after the
        // click commits the tick there too.
        grid.CellContentClick += (_, e) => { if (e.ColumnIndex == 0) grid.EndEdit(); };
        grid.CellValueChanged += (_, e) =>
        {
            // Header clicks (row -1), other columns and Render's own writes are ignored.
            if (rendering || e.RowIndex < 0 || e.ColumnIndex != 0) return;
            // Folder rows carry their node too but never enter the selection.
            if (grid.Rows[e.RowIndex].Tag is MegaNode node && !node.IsFolder)
            {
                if (Convert.ToBoolean(grid.Rows[e.RowIndex].Cells[0].Value)) selected.Add(node.Id);
                else selected.Remove(node.Id);
                UpdateFooter();
            }
        };
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && grid.Rows[e.RowIndex].Tag is MegaNode node && node.IsFolder) Navigate(node.Id); };
        layout.Controls.Add(grid, 0, 3);

        status.Dock = DockStyle.Fill;
        status.AutoSize = false;
        status.ForeColor = Theme.Mint;
        layout.Controls.Add(status, 0, 4);

        FlowLayoutPanel saveRow = Theme.Row();
        saveTo.AutoSize = false;
        saveTo.Width = 660;
        saveTo.Height = 30;
        saveTo.AutoEllipsis = true;
        saveRow.Controls.Add(saveTo);
        saveRow.Controls.Add(Theme.Button("Change folder…", () =>
        {
            chooseFolder(this);
            UpdateFooter();
        }, false));
        layout.Controls.Add(saveRow, 0, 5);

        FlowLayoutPanel actions = Theme.Row();
        actions.FlowDirection = FlowDirection.RightToLeft;
        // Closes with OK only when something is ticked; the caller then reads Selection.
        download = Theme.Button("Download selected (0)", () => { if (selected.Count > 0) { DialogResult = DialogResult.OK; Close(); } }, primary: true);
        download.Enabled = false;
        actions.Controls.Add(download);
        actions.Controls.Add(Theme.Button("Cancel", () => { DialogResult = DialogResult.Cancel; Close(); }, false));
        layout.Controls.Add(actions, 0, 6);
        // The fetch starts after the form is shown, so the window appears before the listing
        // arrives.
        Shown += async (_, _) => await LoadFolder();
        FormClosing += (_, _) => cancellation.Cancel();
        FormClosed += (_, _) => cancellation.Dispose();
        UpdateFooter();
    }

    public MegaListing? Listing { get; private set; }
    /// <summary>
    /// Resolves ticked ids against the listing in listing order, files only; empty while no listing
    /// is loaded.
    /// </summary>
    public List<MegaNode> Selection => Listing?.Nodes.Where(n => !n.IsFolder && selected.Contains(n.Id)).ToList() ?? [];

    /// <summary>
    /// Clears the grid and selection, awaits the fetch, then installs the listing, index and
    /// starting folder and renders. A cancelled fetch ends quietly; any other failure puts its
    /// message in the status line. The IsDisposed checks stop updates to a form that closed during
    /// the await.
    /// </summary>
    private async Task LoadFolder()
    {
        retry.Enabled = false;
        download.Enabled = false;
        path.Text = "Fetching folder contents…";
        status.Text = "Reading file names and sizes. No videos are being downloaded.";
        grid.Rows.Clear();
        selected.Clear();
        try
        {
            MegaListing metadata = await MegaService.FetchAsync(link, cancellation.Token);
            if (IsDisposed) return;
            Listing = metadata;
            index = metadata.Nodes.ToDictionary(n => n.Id);
            current = metadata.InitialFolderId;
            // For a link to a single file, that file is pre-ticked and "Videos only" is set to
            // match it so it is not filtered out; if the box changes, its handler renders once
            // here already.
            if (metadata.InitialFileId is { } file)
            {
                selected.Add(file);
                videos.Checked = index[file].IsVideo;
            }
            Render();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            status.Text = ex.Message;
            path.Text = "Could not open folder";
        }
        finally
        {
            // Refresh is re-enabled after success or failure, unless the form is gone.
            if (!IsDisposed) retry.Enabled = true;
        }
    }

    /// <summary>
    /// Ignores ids that are unknown or not folders. Resetting "Show selected" and the search box
    /// can each raise its own Render through its handler; the final call covers the case where
    /// neither changed.
    /// </summary>
    private void Navigate(string id)
    {
        if (!index.TryGetValue(id, out MegaNode? folder) || !folder.IsFolder) return;
        current = id;
        selectedOnly.Checked = false;
        search.Clear();
        Render();
    }

    /// <summary>
    /// Walks parent ids upward, pushing names on a stack so they come out top-first, and stops at
    /// the current folder, a missing id or a repeated id, which keeps a parent cycle from looping.
    /// A file in current/A/B gives "A / B"; a direct child of current gives "". Nodes outside the
    /// current folder, as in the selected-only view, get every ancestor found in the index.
    /// </summary>
    private string FolderPath(MegaNode node)
    {
        Stack<string> parts = new();
        HashSet<string> seen = [];
        string? id = node.Parent;
        while (id != null && id != current && seen.Add(id) && index.TryGetValue(id, out MegaNode? folder))
        {
            parts.Push(folder.Name);
            id = folder.Parent;
        }
        return string.Join(" / ", parts);
    }

    /// <summary>
    /// Rebuilds the grid from scratch. The normal view asks the listing for files under the current
    /// folder with the subfolder, video and search filters, then puts the current folder's direct
    /// subfolders on top. The selected-only view shows ticked files from anywhere, filtered only by
    /// the search text, with no folders.
    /// </summary>
    private void Render()
    {
        if (Listing == null || IsDisposed) return;
        rendering = true;
        try
        {
            // Falls back to "MEGA" when the current id is not in the index.
            path.Text = index.TryGetValue(current, out MegaNode? folder) ? folder.Name : "MEGA";
            up.Enabled = current != Listing.RootId;
            // The video and subfolder filters do not apply to the selected-only view, so they are
            // greyed out there.
            videos.Enabled = recursive.Enabled = !selectedOnly.Checked;
            IEnumerable<MegaNode> found = selectedOnly.Checked
                ? Selection.Where(n => n.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase))
                : Listing.Files(current, recursive.Checked, videos.Checked, search.Text);
            visible = found.OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Subfolders are ordered with the default culture comparison, not the case-insensitive
            // ordinal one used for files.
            if (!selectedOnly.Checked)
                visible.InsertRange(0, Listing.Nodes.Where(n => n.IsFolder && n.Parent == current).OrderBy(n => n.Name));
            grid.Rows.Clear();
            foreach (MegaNode node in visible)
            {
                int row = grid.Rows.Add(
                    selected.Contains(node.Id),
                    node.IsFolder ? "📁 " + node.Name : node.Name,
                    FolderPath(node),
                    node.IsFolder ? "Folder" : Formats.Bytes(node.Size));
                grid.Rows[row].Tag = node;
                // Folder checkboxes are locked and forced unticked; the rendering flag keeps these
                // writes out of the selection.
                grid.Rows[row].Cells[0].ReadOnly = node.IsFolder;
                if (node.IsFolder) grid.Rows[row].Cells[0].Value = false;
            }
            grid.ClearSelection();
            UpdateFooter();
        }
        finally { rendering = false; }
    }

    /// <summary>
    /// Sums sizes as decimal so a large total cannot overflow long, then clamps to long.MaxValue
    /// before formatting. The skipped-entries note appears only when the listing reports more than
    /// zero.
    /// </summary>
    private void UpdateFooter()
    {
        decimal bytes = Selection.Sum(n => (decimal)n.Size);
        status.Text = $"{visible.Count(n => !n.IsFolder)} files shown  ·  {selected.Count} selected  ·  {Formats.Bytes((long)Math.Min(long.MaxValue, bytes))}" +
                      (Listing is { Skipped: > 0 } ? $"  ·  {Listing.Skipped} unreadable entries omitted" : "");
        saveTo.Text = "Save to: " + destination() + "  · Original files";
        download.Text = $"Download selected ({selected.Count})";
        download.Enabled = selected.Count > 0;
    }

}
