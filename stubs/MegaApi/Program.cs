// Stand-in for MEGA's API and download servers: shares one local folder the way MegaService and
// MegaCrypto read a public share, with real keys, attribute and body encryption and MACs.
// Usage: dotnet MegaApi.dll <folder>. It serves https://localhost:443 (MegaService always downloads
// over https on the default port) with the certificate that setup.sh makes, and prints the folder
// link and a public link for each file.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

if (args.Length < 1 || !Directory.Exists(args[0])) { Console.Error.WriteLine("Usage: MegaApi <folder>"); return 1; }
var share = new Share(Path.GetFullPath(args[0]));
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(443, o => o.UseHttps(Certificate())));
var app = builder.Build();

// One command a request, as MegaService sends it; the answer is a one-element array, or MEGA's
// negative error number: -2 bad arguments, -9 not found.
app.MapPost("/cs", async (HttpRequest request) =>
{
    var commands = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
    var command = commands.ValueKind == JsonValueKind.Array && commands.GetArrayLength() == 1 ? commands[0] : default;
    string? Text(string name) => command.ValueKind == JsonValueKind.Object && command.TryGetProperty(name, out var v) ? v.ToString() : null;
    object answer = -2;
    if (request.Query["n"] is { Count: 1 } n && n[0] != share.Handle) answer = -9;
    else if (Text("a") == "f") answer = request.Query["n"].Count == 1 ? new { f = share.Nodes.Select(x => x.Listing(share.Handle)) } : -2;
    else if (Text("a") == "g" && (request.Query["n"].Count == 1 ? Text("n") : Text("p")) is { } handle)
        answer = share.FileNode(handle) is { } node
            ? new { g = $"https://localhost/dl/{node.Handle}", s = node.Size, at = node.Attributes } : -9;
    return Results.Json(new[] { answer });
});

// The encrypted body, bytes start to end inclusive.
app.MapGet("/dl/{handle}/{start:long}-{end:long}", (string handle, long start, long end) =>
    share.FileNode(handle) is not { } node ? Results.NotFound()
    : start < 0 || end < start || end >= node.Size ? Results.StatusCode(416)
    : Results.Bytes(node.Encrypt(start, end), "application/octet-stream"));

app.Start();
Console.WriteLine($"https://mega.nz/folder/{share.Handle}#{Share.Encode(share.Key)}");
foreach (var node in share.Nodes.Where(x => x.File != null))
    Console.WriteLine($"https://mega.nz/file/{node.Handle}#{Share.Encode(node.Raw)} {Path.GetRelativePath(share.Folder, node.File!)}");
app.WaitForShutdown();
return 0;

static X509Certificate2 Certificate()
{
    var pem = Path.Combine(AppContext.BaseDirectory, "localhost.pem");
    if (!File.Exists(pem)) throw new Exception("No certificate: run stubs/MegaApi/setup.sh, then build again.");
    // Exported and read back, since Kestrel on Linux wants a certificate whose key is not ephemeral.
    using var c = X509Certificate2.CreateFromPemFile(pem, Path.ChangeExtension(pem, ".key"));
    return X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pkcs12), null);
}

sealed class Share
{
    public readonly string Folder, Handle = NewHandle();
    public readonly byte[] Key = RandomNumberGenerator.GetBytes(16);
    public readonly List<Node> Nodes = [];
    static readonly HashSet<string> Handles = [];

    public Share(string folder)
    {
        Folder = folder;
        Add(folder, null, Handle);
    }

    void Add(string path, string? parent, string handle)
    {
        Nodes.Add(new Node(this, handle, parent, Path.GetFileName(path), null));
        foreach (var file in Directory.GetFiles(path).Order()) Nodes.Add(new Node(this, NewHandle(), handle, Path.GetFileName(file), file));
        foreach (var folder in Directory.GetDirectories(path).Order()) Add(folder, handle, NewHandle());
    }

    static string NewHandle()
    {
        const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        string handle;
        do handle = new string(RandomNumberGenerator.GetItems<char>(letters, 8)); while (!Handles.Add(handle));
        return handle;
    }

    public Node? FileNode(string handle) => Nodes.FirstOrDefault(x => x.Handle == handle && x.File != null);

    public static string Encode(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] Ecb(byte[] key, byte[] data) { using var aes = Aes.Create(); aes.Key = key; return aes.EncryptEcb(data, PaddingMode.None); }
}

// A folder has a random 16-byte key. A file has a random AES key and nonce, and its 32-byte key is
// (AES key XOR (nonce, condensed MAC)), nonce, condensed MAC. Node keys travel wrapped (AES-ECB)
// under the share's key.
sealed class Node
{
    public readonly string Handle, Name, Attributes;
    public readonly string? Parent, File;
    public readonly long Size;
    public readonly byte[] Raw;
    readonly byte[] aesKey, nonce = RandomNumberGenerator.GetBytes(8);
    readonly Share share;

    public Node(Share share, string handle, string? parent, string name, string? file)
    {
        (this.share, Handle, Parent, Name, File) = (share, handle, parent, name, file);
        aesKey = RandomNumberGenerator.GetBytes(16);
        if (file == null) Raw = aesKey;
        else
        {
            Size = new FileInfo(file).Length;
            var mac = Mac();
            Raw = [.. aesKey.Select((b, i) => (byte)(b ^ (i < 8 ? nonce[i] : mac[i - 8]))), .. nonce, .. mac];
        }
        // MEGA{"n":...} padded with NULs, AES-CBC with a zero IV under the node's key.
        var attributes = Encoding.UTF8.GetBytes("MEGA" + JsonSerializer.Serialize(new { n = name }));
        Array.Resize(ref attributes, (attributes.Length + 15) / 16 * 16);
        using var aes = Aes.Create();
        aes.Key = aesKey;
        Attributes = Share.Encode(aes.EncryptCbc(attributes, new byte[16], PaddingMode.None));
    }

    public object Listing(string owner) => new { h = Handle, p = Parent, t = File == null ? 1 : 0, a = Attributes, k = $"{owner}:{Share.Encode(Share.Ecb(share.Key, Raw))}", s = Size };

    // Chunks of 128 KB, 256 KB, ... up to 1 MB, then 1 MB each. A chunk's MAC is the last block of
    // its zero-padded plaintext under AES-CBC with (nonce, nonce) as IV; each is XORed into the file
    // MAC, which is then encrypted (AES-ECB). The 16 bytes condense to 8 by XOR of word pairs.
    byte[] Mac()
    {
        using var aes = Aes.Create();
        aes.Key = aesKey;
        var mac = new byte[16];
        using var input = System.IO.File.OpenRead(File!);
        for (int chunk = 128 * 1024; input.Position < Size; chunk = Math.Min(1024 * 1024, chunk + 128 * 1024))
        {
            var plain = new byte[(Math.Min(chunk, Size - input.Position) + 15) / 16 * 16];
            input.ReadExactly(plain, 0, (int)Math.Min(chunk, Size - input.Position));
            var last = aes.EncryptCbc(plain, nonce.Concat(nonce).ToArray(), PaddingMode.None)[^16..];
            for (int i = 0; i < 16; i++) mac[i] ^= last[i];
            mac = aes.EncryptEcb(mac, PaddingMode.None);
        }
        return [.. Enumerable.Range(0, 8).Select(i => (byte)(mac[i % 4 + (i < 4 ? 0 : 8)] ^ mac[i % 4 + (i < 4 ? 4 : 12)]))];
    }

    // AES-CTR: the keystream block i is the AES of (nonce, big-endian i).
    public byte[] Encrypt(long start, long end)
    {
        var bytes = new byte[end - start + 1];
        using (var input = System.IO.File.OpenRead(File!)) { input.Position = start; input.ReadExactly(bytes); }
        long first = start / 16;
        var counters = new byte[((end / 16) - first + 1) * 16];
        for (long b = first; b <= end / 16; b++)
        {
            nonce.CopyTo(counters, (b - first) * 16);
            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(counters.AsSpan((int)((b - first) * 16) + 8), b);
        }
        var stream = Share.Ecb(aesKey, counters);
        for (int i = 0; i < bytes.Length; i++) bytes[i] ^= stream[i + start % 16];
        return bytes;
    }
}
