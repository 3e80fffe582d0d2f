/*
 * Tests VideoEngine.DownloadAsync end to end, using a short clip that ffmpeg renders once into
 * memory and a local HttpListener serves. The static fields build this fixture once: Clip is
 * rendered first, then Server streams those bytes. Each test builds a DownloadJob with Job, passes
 * the Tools folder as the engine location, and checks the saved file, the progress updates or the
 * error message.
 */
using System.Diagnostics;
using System.Net;

// Downloads as MainWindow.RunAsync makes them after its licence check, from a clip served on 127.0.0.1.
public class VideoTests
{
    internal static readonly string Tools = Path.Combine(Ui.Root, "NovaWindows/bin/Debug/net48/Tools");
    /// <summary>
    /// Declared before Server, so its initializer runs first and the clip exists before any request
    /// can reach the handler that reads it.
    /// </summary>
    static readonly byte[] Clip = MakeClip();
    static readonly string Server = Serve();

    static byte[] MakeClip()
    {
        var file = Path.Combine(Path.GetTempPath(), $"nova-clip-{Guid.NewGuid():N}.mp4");
        // Needs ffmpeg on the PATH. It renders 3 seconds of a 320x240, 10 fps test pattern with a
        // 440 Hz tone, and -shortest ends the file at the shorter stream.
        using var ffmpeg = Process.Start("ffmpeg", $"-v error -f lavfi -i testsrc=duration=3:size=320x240:rate=10 -f lavfi -i sine=frequency=440:duration=3 -c:v libx264 -c:a aac -shortest \"{file}\"");
        ffmpeg.WaitForExit();
        return File.ReadAllBytes(file);
    }

    // /clip.mp4 at once, /slow/clip.mp4 a little at a time, anything else 404.
    static string Serve()
    {
        var port = new Random().Next(20000, 60000);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // Each request runs on its own task, so a slow transfer never holds up the accept
                // loop or other tests' requests.
                _ = Task.Run(async () =>
                {
                    var path = context.Request.Url.AbsolutePath;
                    var response = context.Response;
                    if (path is "/clip.mp4" or "/slow/clip.mp4")
                    {
                        response.ContentType = "video/mp4";
                        response.ContentLength64 = Clip.Length;
                        // A HEAD request gets the headers and Content-Length but no body. Chunks
                        // are 4096 bytes, and on /slow each one waits 300 ms, so a 40960-byte clip
                        // would take 10 chunks and about 3 seconds.
                        for (int o = 0; context.Request.HttpMethod == "GET" && o < Clip.Length; o += 4096)
                        {
                            await response.OutputStream.WriteAsync(Clip, o, Math.Min(4096, Clip.Length - o));
                            if (path.StartsWith("/slow")) await Task.Delay(300);
                        }
                    }
                    else response.StatusCode = 404;
                    // Closing can throw when the client has already dropped the connection, as it
                    // does in the cancellation test.
                    try { response.Close(); } catch { }
                });
            }
        });
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>
    /// A fresh GUID folder for each job keeps tests from seeing each other's saved files.
    /// </summary>
    static DownloadJob Job(string path, string quality = "Best available") =>
        new() { Url = Server + path, Quality = quality, SaveFolder = Path.Combine(Ui.Data, "saved", Guid.NewGuid().ToString("N")) };

    [Fact]
    public async Task BestAvailableSavesTheVideo()
    {
        var job = Job("clip.mp4");
        var updates = new List<TransferUpdate>();
        var path = await VideoEngine.DownloadAsync(job, Tools, new Progress<TransferUpdate>(u => { lock (updates) updates.Add(u); }), default);
        Assert.True(File.Exists(path));
        Assert.Equal(job.SaveFolder, Path.GetDirectoryName(path));
        Assert.Contains(job.Id.ToString()[..8], Path.GetFileName(path));
        // Progress<T> posts its callbacks asynchronously, so this pause lets queued updates
        // arrive. The lock guards the list against callbacks running at the same time.
        await Task.Delay(200);
        lock (updates)
        {
            Assert.Contains(updates, u => u.Name == "clip");
            Assert.Contains(updates, u => u.Percent == 100);
        }
    }

    [Fact]
    public async Task Mp3SavesAudio()
    {
        var path = await VideoEngine.DownloadAsync(Job("clip.mp4", "Audio • MP3"), Tools, new Progress<TransferUpdate>(), default);
        Assert.Equal(".mp3", Path.GetExtension(path));
        Assert.True(new FileInfo(path).Length > 0);
    }

    [Fact]
    public async Task FailuresAreReported()
    {
        var progress = new Progress<TransferUpdate>();
        // The server answers missing.mp4 with 404.
        Assert.StartsWith("ERROR:", (await Assert.ThrowsAnyAsync<Exception>(() => VideoEngine.DownloadAsync(Job("missing.mp4"), Tools, progress, default))).Message);

        // An empty tools folder has neither yt-dlp.exe nor ffmpeg.
        var tools = Directory.CreateDirectory(Path.Combine(Ui.Data, "tools", Guid.NewGuid().ToString("N"))).FullName;
        Assert.Equal("Download engine is missing. Reinstall Nova.", (await Assert.ThrowsAnyAsync<Exception>(() => VideoEngine.DownloadAsync(Job("clip.mp4"), tools, progress, default))).Message);
        File.Copy(Path.Combine(Tools, "yt-dlp.exe"), Path.Combine(tools, "yt-dlp.exe"));
        Assert.Equal("MP3 requires FFmpeg. Reinstall Nova.", (await Assert.ThrowsAnyAsync<Exception>(() => VideoEngine.DownloadAsync(Job("clip.mp4", "Audio • MP3"), tools, progress, default))).Message);

        var job = Job("slow/clip.mp4");
        using var cancel = new CancellationTokenSource();
        // Cancels as soon as the first Downloading update arrives, partway through the slow
        // transfer.
        var download = VideoEngine.DownloadAsync(job, Tools, new Progress<TransferUpdate>(u => { if (u.Detail == "Downloading") cancel.Cancel(); }), cancel.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download);
        // Scans /proc for any process whose command line still holds the job URL, to show that
        // cancelling ended the download process. A process that exits mid-scan reads as false.
        Assert.DoesNotContain(Directory.GetDirectories("/proc"), p => { try { return File.ReadAllText(p + "/cmdline").Contains(job.Url); } catch { return false; } });
    }
}
