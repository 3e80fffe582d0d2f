/*
 * Holds the data types shared by the app: the download job record, user preferences, progress
 * update records, and helpers for formatting, filename sanitising and JSON persistence under local
 * app data.
 */
namespace Nova;

public sealed class DownloadJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Url { get; set; } = "";
    public string Name { get; set; } = "";
    public string SaveFolder { get; set; } = "";
    public string Quality { get; set; } = "Best available";
    public string Browser { get; set; } = "None";
    public double Percent { get; set; }
    public string State { get; set; } = "Queued";
    public string Speed { get; set; } = "—";
    public string Eta { get; set; } = "—";
    public string Size { get; set; } = "—";
    public string Detail { get; set; } = "Waiting for a slot";
    public string? FilePath { get; set; }
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public MegaFile? Mega { get; set; }
    public string Platform => Mega != null || MegaFolderLink.IsMega(Url)
        ? "MEGA"
        : (Uri.TryCreate(Url, UriKind.Absolute, out var u) ? u.Host.Replace("www.", "") : "Video");
}

public sealed class Preferences
{
    public string Folder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Nova");
    public int Concurrent { get; set; } = 3;
    public bool Notifications { get; set; } = true;
}
/// <summary>
/// Each report fills only the fields it has new values for; the rest stay null.
/// </summary>
public sealed record TransferUpdate(double? Percent = null, string? Speed = null, string? Eta = null,
    string? Size = null, string? Detail = null, string? Name = null, string? FilePath = null);
public static class Formats
{
    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit is TB, so 1536 gives "1.5 KB".
    /// </summary>
    public static string Bytes(long value)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = value; int u = 0;
        for (; v >= 1024 && u < units.Length - 1; v /= 1024, u++) { }
        return $"{v:0.##} {units[u]}";
    }
    /// <summary>
    /// Clamps to 0 through 1000 days, and hours do not wrap at 24, so 3725 seconds gives
    /// "01:02:05". NaN and infinity give "—".
    /// </summary>
    public static string Eta(double seconds) =>
        double.IsFinite(seconds) && TimeSpan.FromSeconds(Math.Max(0, Math.Min(seconds, 86_400 * 1000))) is var t ? $@"{(int)t.TotalHours:00}:{t:mm\:ss}" : "—";
    /// <summary>
    /// Keeps whitespace-separated absolute http/https URLs that have a host and no user info, with
    /// duplicates removed.
    /// </summary>
    public static List<string> Urls(string text) => System.Text.RegularExpressions.Regex.Split(text.Trim(), @"\s+")
        .Where(s => Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https") && !string.IsNullOrEmpty(u.Host) && u.UserInfo == "").Distinct().ToList();
    public static string SafeName(string name)
    {
        var invalid = "<>:\"/\\|?*";
        // Control and Windows-invalid characters become '_', and trailing dots and spaces are removed.
        var s = new string(name.Select(c => c < 32 || invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        // Caps names at 150 characters, which can cut off the extension. Reserved device names
        // such as "con.txt" get a leading underscore.
        if (s.Length > 150) s = s[..150].TrimEnd('.', ' ');
        if (string.IsNullOrEmpty(s)) s = "Download";
        if (System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileNameWithoutExtension(s), "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            s = "_" + s;
        return s;
    }
}

public static class Storage
{
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nova Downloader", "Data");
    /// <summary>
    /// Returns default for a missing file, a read error or invalid JSON.
    /// </summary>
    public static T? Read<T>(string name) { try { return System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Root, name))); } catch { return default; } }
    /// <summary>
    /// Writes a temp file and then moves it over the target, so a crash mid-write leaves the
    /// previous file intact.
    /// </summary>
    public static void Write<T>(string name, T value) { Directory.CreateDirectory(Root); var f = Path.Combine(Root, name); File.WriteAllText(f + ".tmp", System.Text.Json.JsonSerializer.Serialize(value)); File.Move(f + ".tmp", f, true); }
}
