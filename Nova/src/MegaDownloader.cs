/*
 * Downloads files from MEGA public file links and folder shares, then decrypts them locally.
 * MegaService.ApiAsync sends one JSON command to the MEGA API at a time. FetchAsync and
 * DecodeListing turn a folder response into a MegaListing by decrypting each node's key and
 * attributes with the link's master key. DownloadAsync resolves a handle and key, gets a temporary
 * download URL, and fetches the encrypted bytes in 4 MiB ranges into a resumable part file named
 * after the job Id. Only after the whole part file is present does MegaCrypto.DecryptFile turn it
 * into a verified plain file, which is then moved to its final name.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Nova;

public static class MegaCrypto
{
    /// <summary>
    /// Reverses Encode: maps base64url back to standard base64 and restores the stripped padding,
    /// so a 22-character key gets (4 - 22 % 4) % 4 = 2 '=' characters and a 24-character key gets
    /// none.
    /// </summary>
    public static byte[] Decode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
    public static string Encode(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Reduces a 16- or 32-byte key to a 16-byte AES key. A 32-byte file key is folded by XORing
    /// its two halves. The range slice is a new array, so the caller's raw bytes are not changed.
    /// </summary>
    public static byte[] Key(byte[] raw)
    {
        if (raw.Length is not (16 or 32)) throw new Exception("Invalid MEGA key.");
        byte[] k = raw[..16];
        if (raw.Length == 32)
            for (int i = 0; i < 16; i++) k[i] ^= raw[i + 16];
        return k;
    }
    /// <summary>
    /// Uses no padding, so data must be a whole number of 16-byte blocks. The IV is ignored in ECB
    /// mode but still assigned.
    /// </summary>
    public static byte[] Crypt(byte[] data, byte[] key, byte[] iv, bool encrypt, bool ecb = false)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.Padding = PaddingMode.None;
        aes.Mode = ecb ? CipherMode.ECB : CipherMode.CBC;
        aes.IV = iv;
        using var t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
        return t.TransformFinalBlock(data, 0, data.Length);
    }

    /// <summary>
    /// Decrypts a node's attribute blob with AES-CBC and a zero IV. The plaintext must start with
    /// "MEGA" followed by JSON padded with NULs, and the "n" property is the file name. A wrong key
    /// usually fails the prefix check rather than the JSON parse.
    /// </summary>
    public static string Name(string encoded, byte[] raw)
    {
        byte[] d = Crypt(Decode(encoded), Key(raw), new byte[16], false);
        if (d.Length < 4 || Encoding.ASCII.GetString(d, 0, 4) != "MEGA")
            throw new Exception("Incorrect MEGA decryption key.");
        using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(d, 4, d.Length - 4).TrimEnd('\0'));
        return doc.RootElement.GetProperty("n").GetString() ?? "Download";
    }

    // Decrypts the MEGA CTR stream chunk by chunk and verifies the file's chunk MACs.
    public static void DecryptFile(string input, string output, byte[] raw, CancellationToken ct)
    {
        // File keys are 32 bytes: Key folds them into the AES key, bytes 16–23 are the CTR nonce
        // and bytes 24–31 are the expected condensed MAC.
        if (raw.Length != 32) throw new Exception("Invalid file key.");
        byte[] aesKey = Key(raw);
        byte[] ivPart = raw[16..24];
        byte[] mac = new byte[16];
        // Chunks start at 128 KiB and grow by 128 KiB per chunk up to 1 MiB; each chunk's MAC must
        // be computed over exactly these boundaries.
        int chunk = 128 * 1024;
        ulong block = 0;
        using var src = File.OpenRead(input);
        using var dst = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None);
        using var aes = Aes.Create();
        aes.Key = aesKey;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var encryptor = aes.CreateEncryptor();
        try
        {
            while (src.Position < src.Length)
            {
                ct.ThrowIfCancellationRequested();
                var cipher = new byte[(int)Math.Min(chunk, src.Length - src.Position)];
                src.ReadExactly(cipher);
                // Rounds up to whole AES blocks, so a 100-byte final chunk gives n = 112. The
                // extra keystream is discarded when writing.
                int n = (cipher.Length + 15) / 16 * 16;
                var counters = new byte[n];
                for (int o = 0; o < n; o += 16)
                {
                    ivPart.CopyTo(counters, o);
                    // Each counter block is the 8-byte nonce followed by a big-endian block index
                    // that keeps counting across chunks, so the keystream lines up with byte
                    // offsets in the file.
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(counters.AsSpan(o + 8, 8), block++);
                }
                var keystream = new byte[n];
                encryptor.TransformBlock(counters, 0, n, keystream, 0);
                var plain = new byte[n];
                for (int i = 0; i < cipher.Length; i++) plain[i] = (byte)(cipher[i] ^ keystream[i]);
                dst.Write(plain, 0, cipher.Length);
                // The chunk MAC is the last block of an AES-CBC pass over the chunk, with the
                // nonce repeated twice as IV. plain is zero-padded to n bytes, so a partial final
                // block is MACed with trailing zeros.
                var iv = ivPart.Concat(ivPart).ToArray();
                byte[] last = Crypt(plain, aesKey, iv, true, false)[^16..];
                for (int i = 0; i < 16; i++) mac[i] ^= last[i];
                // Folds the chunk MAC into the running file MAC: XOR, then one ECB encryption of
                // the result.
                mac = Crypt(mac, aesKey, new byte[16], true, true);
                chunk = Math.Min(1024 * 1024, chunk + 128 * 1024);
            }
            // Condenses the 16-byte MAC to 8 bytes by XORing words 0 with 1 and 2 with 3, then
            // compares it with key bytes 24–31 in constant time.
            byte[] residue = new byte[8];
            for (int i = 0; i < 4; i++)
            {
                residue[i] = (byte)(mac[i] ^ mac[i + 4]);
                residue[i + 4] = (byte)(mac[i + 8] ^ mac[i + 12]);
            }
            if (!CryptographicOperations.FixedTimeEquals(residue, raw[24..]))
                throw new Exception("MEGA integrity check failed. Delete the .mega.part file and retry.");
            dst.Flush(true);
        }
        catch { dst.Dispose(); File.Delete(output); throw; }
    }
}

public static class MegaService
{
    /// <summary>
    /// One shared client for API calls and range downloads; a 3-minute timeout applies to each
    /// request.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>
    /// The API takes an array of commands and returns an array of results, so this wraps the single
    /// command and reads element 0. A bare number there is an error code and is turned into a
    /// message.
    /// </summary>
    public static async Task<JsonElement> ApiAsync(object command, string? share, CancellationToken ct)
    {
        // NOVA_MEGA_API overrides the API base URL. A share handle is sent as the n query
        // parameter so commands run in the context of that folder.
        var url = (Environment.GetEnvironmentVariable("NOVA_MEGA_API") ?? "https://g.api.mega.co.nz") + "/cs?id=" + Random.Shared.Next(100000, 999999) +
                  (share is null ? "" : "&n=" + Uri.EscapeDataString(share));
        using var response = await Http.PostAsJsonAsync(url, new object[] { command }, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var value = document.RootElement[0];
        if (value.ValueKind == JsonValueKind.Number)
        {
            int code = value.GetInt32();
            string msg = code switch
            {
                -17 => "MEGA transfer quota reached. Try later.",
                -11 => "MEGA denied access to this link.",
                -9 => "This MEGA link was removed or expired.",
                -4 or -3 => "MEGA is busy. Try again shortly.",
                _ => $"MEGA rejected the request ({code})."
            };
            throw new Exception(msg);
        }
        // Cloned because the JsonDocument is disposed when the method returns.
        return value.Clone();
    }

    public static async Task<MegaListing> FetchAsync(string raw, CancellationToken ct)
    {
        var link = MegaFolderLink.Parse(raw);
        var response = await ApiAsync(new { a = "f", c = 1, r = 1, ca = 1 }, link.Handle, ct);
        return DecodeListing(response, link);
    }

    /// <summary>
    /// Nodes that fail to parse or decrypt are counted in unavailable instead of aborting the
    /// listing. Only a missing root folder or a bad selection throws.
    /// </summary>
    public static MegaListing DecodeListing(JsonElement obj, MegaFolderLink link)
    {
        var masterKey = MegaCrypto.Decode(link.Key);
        var nodes = new List<MegaNode>();
        var seen = new HashSet<string>();
        int unavailable = 0;
        foreach (var e in obj.GetProperty("f").EnumerateArray())
        {
            try
            {
                string id = e.GetProperty("h").GetString()!;
                int type = e.GetProperty("t").GetInt32();
                // Type 0 is treated as a file and type 1 as a folder; anything else, a malformed
                // handle or a repeated handle is skipped. Rejecting duplicates here also keeps the
                // later ToDictionary from throwing.
                if (type is not (0 or 1) || !MegaFolderLink.HandleOK(id) || !seen.Add(id))
                { unavailable++; continue; }
                string? name = null;
                byte[]? nodeKey = null;
                // k holds slash-separated entries whose key is the text after the last ':'. The
                // first entry that has the right length (32 for files, 16 for folders) and
                // decrypts a valid attribute blob wins.
                foreach (var item in e.GetProperty("k").GetString()!.Split('/'))
                {
                    try
                    {
                        var t = item.Split(':');
                        var enc = MegaCrypto.Decode(t[^1]);
                        if (enc.Length != (type == 0 ? 32 : 16)) continue;
                        var key = MegaCrypto.Crypt(enc, masterKey, new byte[16], false, true);
                        name = MegaCrypto.Name(e.GetProperty("a").GetString()!, key);
                        nodeKey = key;
                        break;
                    }
                    catch { }
                }
                if (name is null || nodeKey is null) { unavailable++; continue; }
                long size = e.TryGetProperty("s", out var s) ? s.GetInt64() : 0;
                if (size < 0) { unavailable++; continue; }
                nodes.Add(new MegaNode(id,
                    e.TryGetProperty("p", out var p) ? p.GetString() : null,
                    name, type == 1, size,
                    type == 0 ? MegaCrypto.Encode(nodeKey) : ""));
            }
            catch { unavailable++; }
        }
        // The root is the first folder whose parent is absent or outside the listing. current
        // starts there, and file stays null unless the link selects a file.
        var ids = nodes.ToDictionary(n => n.Id);
        var root = nodes.FirstOrDefault(n => n.IsFolder && (n.Parent is null || !ids.ContainsKey(n.Parent)))
            ?? throw new Exception("Could not decrypt the folder. Check the complete link and key.");
        string current = root.Id, file = null;
        // A file selection sets current to the file's parent folder and file to its Id. A folder
        // selection only moves current.
        if (link.Selected != null)
        {
            if (!ids.TryGetValue(link.Selected, out var n))
                throw new Exception("The linked subfolder/file was removed or could not be read.");
            if (link.IsFile)
            {
                if (n.IsFolder || n.Parent is null || !ids.ContainsKey(n.Parent)) throw new Exception("Invalid file link.");
                current = n.Parent; file = n.Id;
            }
            else
            {
                if (!n.IsFolder) throw new Exception("Expected a subfolder.");
                current = n.Id;
            }
        }
        return new MegaListing(link.Canonical, link.Handle, root.Id, current, file, nodes, unavailable);
    }

    /// <summary>
    /// The key and handle come either from a MegaFile chosen in a folder listing or from the job's
    /// URL.
    /// </summary>
    public static async Task<string> DownloadAsync(DownloadJob job, IProgress<TransferUpdate> progress, CancellationToken ct)
    {
        byte[] raw;
        string? share = null;
        string handle;
        if (job.Mega is MegaFile f)
        {
            f.Validate(); handle = f.NodeHandle; raw = MegaCrypto.Decode(f.FileKey); share = f.ShareHandle;
        }
        else
        {
            var u = new Uri(job.Url);
            var p = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var frag = u.Fragment.TrimStart('#');
            // Accepts /file/<handle>#<key> and the fragment form #<handle>!<key>.
            if (p.Length == 2 && p[0] == "file") { handle = p[1]; raw = MegaCrypto.Decode(frag); }
            else
            {
                var t = frag.Split('!', StringSplitOptions.RemoveEmptyEntries);
                if (t.Length != 2) throw new Exception("Paste a complete MEGA file link.");
                handle = t[0]; raw = MegaCrypto.Decode(t[1]);
            }
            if (!MegaFolderLink.HandleOK(handle) || raw.Length != 32) throw new Exception("Invalid MEGA file key.");
        }
        // Public files are requested with the p parameter and share files with n, matching the
        // share passed as the URL parameter.
        var response = await ApiAsync(new Dictionary<string, object> { ["a"] = "g", ["g"] = 1, ["ssl"] = 2, [share is null ? "p" : "n"] = handle }, share, ct);
        string remote = response.GetProperty("g").GetString()!;
        long total = response.GetProperty("s").GetInt64();
        if (total < 0) throw new Exception("Invalid file size.");
        // The name from the decrypted attributes takes precedence over the name stored on the job.
        string name = response.TryGetProperty("at", out var attr) ? MegaCrypto.Name(attr.GetString()!, raw) : (job.Mega?.Name ?? "Download");

        Directory.CreateDirectory(job.SaveFolder);
        string safe = Formats.SafeName(name);
        // Share files get their handle appended, so a.txt becomes "a [handle].txt". An existing
        // output gets the first 8 characters of the job Id instead.
        if (share != null) safe = Path.GetFileNameWithoutExtension(safe) + " [" + handle + "]" + Path.GetExtension(safe);
        string output = Path.Combine(job.SaveFolder, safe);
        if (File.Exists(output)) output = Path.Combine(job.SaveFolder, $"{Path.GetFileNameWithoutExtension(safe)} [{job.Id.ToString()[..8]}]{Path.GetExtension(safe)}");
        // The part file name depends only on the job Id, so restarting the same job resumes from
        // the bytes already written.
        string part = Path.Combine(job.SaveFolder, $".nova-{job.Id}.mega.part");
        string dec = part + ".decrypting";
        progress.Report(new TransferUpdate(Name: name, Size: Formats.Bytes(total), Detail: "Downloading encrypted file…"));
        try
        {
            using (var file = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                long offset = file.Length;
                // A part file longer than the remote size cannot belong to this file, so it is
                // emptied and the download restarts from zero.
                if (offset > total) { file.SetLength(0); offset = 0; }
                file.Position = offset;
                long initial = offset; var sw = Stopwatch.StartNew();
                while (offset < total)
                {
                    ct.ThrowIfCancellationRequested();
                    // Ranges are inclusive and at most 4 MiB, so offset 0 requests 0-4194303. The
                    // range is appended to the URL path.
                    long end = Math.Min(total - 1, offset + 4 * 1024 * 1024 - 1);
                    var b = new UriBuilder(remote) { Scheme = "https", Port = -1 };
                    b.Path = b.Path.TrimEnd('/') + $"/{offset}-{end}";
                    using var res = await Http.GetAsync(b.Uri, HttpCompletionOption.ResponseHeadersRead, ct);
                    if ((int)res.StatusCode == 509)
                        throw new Exception("MEGA quota reached. Resume after your transfer quota resets.");
                    res.EnsureSuccessStatusCode();
                    using var stream = await res.Content.ReadAsStreamAsync(ct);
                    var bytes = new byte[checked((int)(end - offset + 1))];
                    await stream.ReadExactlyAsync(bytes, ct);
                    // Detect a proxy/server that ignored the range and returned a full 200.
                    if (await stream.ReadAsync(new byte[1], ct) != 0)
                        throw new Exception("MEGA returned an unexpected range.");
                    await file.WriteAsync(bytes, ct);
                    offset += bytes.Length;
                    // Speed counts only bytes fetched in this session, and the elapsed time is
                    // floored at 0.01 s to avoid division by zero.
                    double speed = (offset - initial) / Math.Max(.01, sw.Elapsed.TotalSeconds);
                    progress.Report(new TransferUpdate(100.0 * offset / Math.Max(1, total), Formats.Bytes((long)speed) + "/s",
                        Formats.Eta((total - offset) / Math.Max(1, speed)), Formats.Bytes(total), "Downloading"));
                }
                file.Flush(true);
            }
            progress.Report(new TransferUpdate(Detail: "Decrypting and verifying file…"));
            // Decryption is CPU-bound and runs on the thread pool. The part file is kept if it
            // fails, so a retry does not re-download.
            await Task.Run(() => MegaCrypto.DecryptFile(part, dec, raw, ct), ct);
            ct.ThrowIfCancellationRequested();
            // The plain file is moved into place only after the MAC check passes, and the
            // encrypted part is deleted afterwards.
            File.Move(dec, output);
            File.Delete(part);
            return output;
        }
        finally { if (File.Exists(dec)) File.Delete(dec); }
    }
}
