namespace NovaWindows;

// Newer SDKs generate this class for Windows Forms projects; net48 has none.
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

// net48's TextBox has no PlaceholderText: a grey label inside the box shows the hint while the box is empty.
static class Placeholder
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            set
            {
                var hint = new Label { Text = value, AutoSize = true, ForeColor = Color.Gray, BackColor = Color.Transparent, Location = new(1, 1), Cursor = Cursors.IBeam };
                hint.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                box.Controls.Add(hint);
            }
        }
    }
}
