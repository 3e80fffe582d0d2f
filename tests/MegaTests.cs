/*
 * Runs MEGA downloads through VideoEngine.DownloadAsync against the local server in stubs/MegaApi.
 * MegaShare is created once for each test class that takes it as a class fixture. It writes a
 * temporary folder, starts the server on it, reads the folder link and five file links that the
 * server prints, and sets NOVA_MEGA_API to localhost. The tests fetch listings, download whole
 * files, interrupt a download and resume it, and feed in a broken part file, unknown handles and
 * junk listing nodes.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

// A folder shared by the MEGA stand-in (stubs/MegaApi), started for a test class and stopped after it.
public sealed class MegaShare : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "nova-share-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// 5,000,000 random bytes is more than one 4 MiB range, so a download takes two ranges and can
    /// be cut after the first.
    /// </summary>
    public readonly byte[] Big = new byte[5_000_000];
    public readonly string FolderLink;
    public readonly Dictionary<string, string> FileLinks = [];
    readonly Process server;

    public MegaShare()
    {
        new Random().NextBytes(Big);
        Directory.CreateDirectory(Path.Combine(Folder, "Videos", "Extra"));
        File.WriteAllBytes(Path.Combine(Folder, "big.bin"), Big);
        foreach (var name in new[] { "notes.txt", "Videos/one.mp4", "Videos/two.mkv", "Videos/Extra/three.mp4" })
            File.WriteAllText(Path.Combine(Folder, name), name);
        server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Ui.Root}/stubs/MegaApi/bin/Debug/net10.0/MegaApi.dll\" \"{Folder}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        FolderLink = server.StandardOutput.ReadLine()!;
        // Each printed line is a link, a space, then the file's path relative to the folder. Five
        // files are written above, so the loop stops after five lines, and splitting at the first
        // space keeps the path whole.
        while (FileLinks.Count < 5) { var line = server.StandardOutput.ReadLine()!.Split([' '], 2); FileLinks[line[1]] = line[0]; }
        // This is set for the whole test process, so it stays in force for the test classes that
        // run later.
        Environment.SetEnvironmentVariable("NOVA_MEGA_API", "https://localhost");
    }

    public void Dispose()
    {
        // Waiting for the exit lets the port 443 listener close before the next class's fixture
        // starts another server.
        server.Kill();
        server.WaitForExit();
    }
}

/// <summary>
/// Report runs the action at once on the reporting thread, so a test can cancel from inside a
/// progress report.
/// </summary>
sealed class Reports(Action<TransferUpdate> action) : IProgress<TransferUpdate>
{
    public void Report(TransferUpdate update) => action(update);
}

// Downloads as RunAsync makes them after its licence check: VideoEngine hands MEGA jobs to MegaService.
public class MegaTests(MegaShare mega) : IClassFixture<MegaShare>
{
    static readonly IProgress<TransferUpdate> None = new Reports(_ => { });
    /// <summary>
    /// Each job gets its own random folder under Ui.Data, so part files and outputs from different
    /// tests stay apart.
    /// </summary>
    static DownloadJob Job(string url) => new() { Url = url, SaveFolder = Path.Combine(Ui.Data, "mega", Guid.NewGuid().ToString("N")) };
    static Task<string> Download(DownloadJob job, IProgress<TransferUpdate>? progress = null, CancellationToken ct = default) => VideoEngine.DownloadAsync(job, VideoTests.Tools, progress ?? None, ct);

    [Fact]
    public async Task FilePickedFromASharedFolderDownloads()
    {
        var listing = await MegaService.FetchAsync(mega.FolderLink, default);
        var node = listing.Nodes.Single(n => n.Name == "big.bin");
        var job = Job($"{listing.SourceUrl}/file/{node.Id}");
        job.Mega = new MegaFile(listing.ShareHandle, node.Id, node.Key!, node.Name, node.Size);
        var path = await Download(job);
        // The saved name has the node id in brackets before the extension.
        Assert.Equal($"big [{node.Id}].bin", Path.GetFileName(path));
        Assert.Equal(mega.Big, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task PublicFileLinkDownloads() =>
        Assert.Equal(mega.Big, File.ReadAllBytes(await Download(Job(mega.FileLinks["big.bin"]))));

    [Fact]
    public async Task FailuresAndResume()
    {
        // Cancelled after its first 4 MB range, a job resumes from its part file: its first report is 100 %.
        var job = Job(mega.FileLinks["big.bin"]);
        // Cancelling on the first report above 0 % stops the job after one range, so the part file
        // holds 4 << 20 = 4,194,304 bytes.
        using (var cancel = new CancellationTokenSource())
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Download(job, new Reports(u => { if (u.Percent > 0) cancel.Cancel(); }), cancel.Token));
        Assert.Equal(4 << 20, new FileInfo(Path.Combine(job.SaveFolder, $".nova-{job.Id}.mega.part")).Length);
        double? first = null;
        Assert.Equal(mega.Big, File.ReadAllBytes(await Download(job, new Reports(u => first ??= u.Percent))));
        Assert.Equal(100, first);

        job = Job(mega.FileLinks["big.bin"]);
        var part = Path.Combine(Directory.CreateDirectory(job.SaveFolder).FullName, $".nova-{job.Id}.mega.part");
        // This part file has the full length but holds only zeros, so the integrity check fails
        // and the part file is kept.
        File.WriteAllBytes(part, new byte[mega.Big.Length]);
        Assert.Equal("MEGA integrity check failed. Delete the .mega.part file and retry.", (await Assert.ThrowsAnyAsync<Exception>(() => Download(job))).Message);
        Assert.True(File.Exists(part));

        var link = mega.FileLinks["big.bin"];
        // An unknown handle with a real key makes the server answer -9, and the download shows the
        // removed-or-expired message.
        Assert.Equal("This MEGA link was removed or expired.", (await Assert.ThrowsAnyAsync<Exception>(() => Download(Job("https://mega.nz/file/AAAAAAAA" + link[link.IndexOf('#')..])))).Message);
        // A saved MegaFile with unknown handles and a key far too short for a file gets the
        // fetch-again message.
        job.Mega = new MegaFile("AAAAAAAA", "BBBBBBBB", "AAAA", "x", 1);
        Assert.Equal("Invalid saved MEGA file. Fetch the folder again.", (await Assert.ThrowsAnyAsync<Exception>(() => Download(job))).Message);
    }

    [Fact]
    public async Task DecodeListingBranches()
    {
        var share = MegaFolderLink.Parse(mega.FolderLink);
        // Gets the raw listing JSON and appends three junk nodes: a malformed handle, type 2, and
        // a file whose attributes and key cannot be read. Decoding must skip all three, so Skipped
        // is 3.
        var json = JsonNode.Parse((await MegaService.ApiAsync(new { a = "f", c = 1, r = 1, ca = 1 }, share.Handle, default)).GetRawText())!;
        foreach (var junk in new[] { """{"h":"bad","t":0}""", """{"h":"ZZZZZZZZ","t":2}""", """{"h":"YYYYYYYY","t":0,"a":"AAAA","k":"x:AAAA"}""" })
            json["f"]!.AsArray().Add(JsonNode.Parse(junk));
        var raw = JsonDocument.Parse(json.ToJsonString()).RootElement;
        // Decodes the same JSON each time, so only the link's subfolder or file tail changes
        // between calls.
        MegaListing Decode(string tail) => MegaService.DecodeListing(raw, MegaFolderLink.Parse(mega.FolderLink + tail));

        var listing = Decode("");
        Assert.Equal((share.Handle, share.Handle, null, 3), (listing.RootId, listing.InitialFolderId, listing.InitialFileId, listing.Skipped));
        var videos = listing.Nodes.Single(n => n.Name == "Videos").Id;
        var one = listing.Nodes.Single(n => n.Name == "one.mp4").Id;
        Assert.Equal(videos, Decode("/folder/" + videos).InitialFolderId);
        // A file link opens the file's parent folder and names that file as the initial file.
        Assert.Equal((videos, one), (Decode("/file/" + one).InitialFolderId, Decode("/file/" + one).InitialFileId));
        Assert.Equal("The linked subfolder/file was removed or could not be read.", Assert.ThrowsAny<Exception>(() => Decode("/folder/AAAAAAAA")).Message);
    }
}
