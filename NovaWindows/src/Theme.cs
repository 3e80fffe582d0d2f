/*
 * Shared dark palette plus factory methods that build consistently styled buttons, labels, flow
 * rows and data grids for the forms.
 */
namespace NovaWindows;

internal static class Theme
{
    public static readonly Color Background = Color.FromArgb(15, 18, 24);
    public static readonly Color Panel = Color.FromArgb(25, 29, 36);
    public static readonly Color Mint = Color.FromArgb(102, 232, 184);
    public static readonly Color Muted = Color.FromArgb(160, 170, 183);

    /// <summary>
    /// The click runs the given action directly; primary buttons invert to a mint fill with dark
    /// text.
    /// </summary>
    public static Button Button(string text, Action action, bool primary = false)
    {
        Button button = new()
        {
            Text = text,
            AutoSize = true,
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            Padding = new(9, 4, 9, 4),
            BackColor = primary ? Mint : Panel,
            ForeColor = primary ? Background : Color.White,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(50, 58, 68);
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// Each call creates a new Segoe UI font at the given point size, bold when asked.
    /// </summary>
    public static Label Label(string text, int size = 10, bool bold = false) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = Color.White,
        Font = new("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        Margin = new(3, 6, 8, 6)
    };
    /// <summary>
    /// Wrapping is off, so controls stay on one line and run past the edge rather than moving to a
    /// new row.
    /// </summary>
    public static FlowLayoutPanel Row() => new()
    {
        Dock = DockStyle.Fill,
        AutoSize = true,
        WrapContents = false,
        Padding = new(0, 4, 0, 4),
        BackColor = Background
    };
    /// <summary>
    /// Defaults to a read-only, full-row, multi-select grid with no row headers and no user-added
    /// or deleted rows; columns share the width by FillWeight. Callers that need editing, such as
    /// the picker, override ReadOnly and MultiSelect after creation.
    /// </summary>
    public static DataGridView Grid() => new()
    {
        Dock = DockStyle.Fill,
        BackgroundColor = Background,
        BorderStyle = BorderStyle.None,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = true,
        ReadOnly = true,
        EnableHeadersVisualStyles = false,
        GridColor = Color.FromArgb(44, 49, 57),
        RowTemplate = { Height = 42 },
        DefaultCellStyle = new()
        {
            BackColor = Panel,
            ForeColor = Color.White,
            SelectionBackColor = Color.FromArgb(32, 77, 66),
            SelectionForeColor = Color.White,
            Font = new("Segoe UI", 10)
        },
        ColumnHeadersDefaultCellStyle = new()
        {
            BackColor = Background,
            ForeColor = Muted,
            Font = new("Segoe UI", 10, FontStyle.Bold)
        },
        ColumnHeadersHeight = 38
    };
}
