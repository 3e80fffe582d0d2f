/*
 * Downloads a job's media, handing Mega links to MegaService and running yt-dlp.exe from the tools
 * folder for all other links, with arguments built from the job's quality, browser and save
 * folder. Both output streams are read line by line, and marker lines printed through yt-dlp's
 * templates become TransferUpdate reports. The final path comes from the after-move marker. On
 * failure or cancellation the process tree is killed and both readers finish before the exception
 * is rethrown.
 */
using System.Diagnostics;
using System.Globalization;

namespace Nova;

public static class VideoEngine
{
    public static async Task<string> DownloadAsync(DownloadJob job, string tools, IProgress<TransferUpdate> progress, CancellationToken ct)
    {
        if (MegaFolderLink.IsMega(job.Url)) return await MegaService.DownloadAsync(job, progress, ct);
        var exe = Path.Combine(tools, "yt-dlp.exe");
        if (!File.Exists(exe)) throw new Exception("Download engine is missing. Reinstall Nova.");
        Directory.CreateDirectory(job.SaveFolder);
        var si = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        // The output name carries the first 8 characters of the job id, which keeps files from
        // separate jobs for the same video apart, and --continue with --no-overwrites makes a
        // rerun resume rather than replace.
        var args = new List<string> { "--ignore-config", "--no-playlist", "--newline", "--no-colors", "--continue", "--no-overwrites", "--no-simulate", "--progress", "--socket-timeout", "30", "--retries", "5", "--fragment-retries", "5", "--print", "before_dl:NOVA_TITLE|%(title)s", "--print", "after_move:NOVA_FILE|%(filepath)s", "--progress-template", "download:NOVA_PROGRESS|%(progress._percent_str)s|%(progress._speed_str)s|%(progress._eta_str)s|%(progress._total_bytes_str)s", "-P", job.SaveFolder, "-o", "%(title).160B [%(id)s] [" + job.Id.ToString()[..8] + "].%(ext)s", "--windows-filenames" };
        var deno = Path.Combine(tools, "deno.exe");
        if (File.Exists(deno)) args.AddRange(["--js-runtimes", "deno:" + deno]);
        var hasFF = File.Exists(Path.Combine(tools, "ffmpeg.exe"));
        if (hasFF) args.AddRange(["--ffmpeg-location", tools]);
        // For "720p" the cap is "[height<=720]", giving "bv*[height<=720]+ba/b[height<=720]/best"
        // with FFmpeg or "best[height<=720]/best" without it; other qualities get no cap.
        var cap = job.Quality == "1080p" ? "[height<=1080]" : job.Quality == "720p" ? "[height<=720]" : "";
        if (job.Quality == "Audio • MP3")
        {
            if (!hasFF) throw new Exception("MP3 requires FFmpeg. Reinstall Nova.");
            args.AddRange(["-f", "bestaudio/best", "-x", "--audio-format", "mp3"]);
        }
        else args.AddRange(["-f", hasFF ? $"bv*{cap}+ba/b{cap}/best" : "best" + cap + "/best", "--merge-output-format", "mp4/mkv"]);
        if (job.Browser != "None") args.AddRange(["--cookies-from-browser", job.Browser.ToLowerInvariant()]);
        // "--" ends the options, so a URL starting with "-" is still read as the URL.
        args.AddRange(["--", job.Url]);
        foreach (var a in args) si.ArgumentList.Add(a);
        // The tools folder goes first on PATH so its helpers are found before any others, and
        // unbuffered Python output lets lines arrive as they are printed.
        si.Environment["PATH"] = tools + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        si.Environment["PYTHONUNBUFFERED"] = "1";
        using var p = new Process { StartInfo = si };
        string? result = null, failure = null;
        if (!p.Start()) throw new Exception("Could not start download engine.");
        // Closing input means any prompt sees end-of-input instead of waiting.
        p.StandardInput.Close();
        async Task ReadLinesAsync(StreamReader reader)
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                // The slice offsets equal the marker lengths: 11 for "NOVA_TITLE|", 10 for
                // "NOVA_FILE|".
                if (line.StartsWith("NOVA_TITLE|")) progress.Report(new(null, null, null, null, null, line[11..], null));
                else if (line.StartsWith("NOVA_FILE|")) { result = line[10..]; progress.Report(new(null, null, null, null, null, null, result)); }
                else if (line.StartsWith("NOVA_PROGRESS|"))
                {
                    var parts = line.Split('|');
                    if (parts.Length >= 5)
                    {
                        // " 42.5%" parses to 42.5; an unparsable value leaves 0.
                        double.TryParse(parts[1].Trim().TrimEnd('%'), NumberStyles.Any, CultureInfo.InvariantCulture, out var pct);
                        progress.Report(new(Math.Clamp(pct, 0, 100), FormatValue(parts[2]), FormatValue(parts[3]), FormatValue(parts[4]), pct >= 100 ? "Finalizing file…" : "Downloading", null, null));
                    }
                }
                else if (line.StartsWith("ERROR:")) failure = line;
                else if (line.StartsWith("[Merger]") || line.StartsWith("[ExtractAudio]")) progress.Report(new(null, null, null, null, line, null, null));
            }
        }
        var reads = new[] { ReadLinesAsync(p.StandardOutput), ReadLinesAsync(p.StandardError) };
        // A nonzero exit reports the last "ERROR:" line seen, or a generic message if there was
        // none.
        try { await p.WaitForExitAsync(ct); await Task.WhenAll(reads); ct.ThrowIfCancellationRequested(); if (p.ExitCode != 0) throw new Exception(failure ?? $"Download failed ({p.ExitCode}). Check the link or select your signed-in browser."); return result!; }
        catch { if (!p.HasExited) { try { p.Kill(true); } catch { } await p.WaitForExitAsync(); } await Task.WhenAll(reads); throw; }
    }
    /// <summary>
    /// "NA", "Unknown" and "None" become "—"; other values are only trimmed.
    /// </summary>
    internal static string FormatValue(string x) => x.Trim() is "NA" or "Unknown" or "None" ? "—" : x.Trim();
}
