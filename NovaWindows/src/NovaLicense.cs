/*
 * Keeps an activation record (license key, server instance id and device id) in Windows Credential
 * Manager and checks it against a license server over JSON HTTP. The constructor loads the record.
 * Activate saves a record without an instance, posts to the server, saves the returned instance
 * id, then makes Ensure validate it. Ensure caches a positive answer for 60 seconds and clears
 * Authorized on any failure. Prompt shows a modal activation dialog only when Ensure fails.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace NovaWindows;

sealed class NovaLicense
{
    public const string Origin = "https://license-portal.example";
    static readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(20) };
    State? state;
    public bool Authorized { get; private set; }
    public string Message { get; private set; } = "Enter your Nova license to activate this PC.";
    DateTime checkedAt = DateTime.MinValue;
    /// <summary>
    /// When no credential exists, Read gives null and "null" deserializes to a null state, so
    /// Ensure reports unauthorized without a network call; a read or parse failure also leaves
    /// state null and only changes Message.
    /// </summary>
    public NovaLicense() { try { state = JsonSerializer.Deserialize<State>(Vault.Read() ?? "null"); } catch { Message = "Could not read activation from Windows Credential Manager."; } }

    async Task<JsonElement> Call(string action, object input)
    {
        using var response = await client.PostAsJsonAsync(Origin + "/api/license/" + action, input);
        JsonElement json;
        // Success and error bodies go through the same parse, so a non-JSON body turns into a
        // generic exception before the status code is even checked.
        try { json = await response.Content.ReadFromJsonAsync<JsonElement>(); } catch { throw new Exception("License server unavailable. The review site may still be private."); }
        // A failing status surfaces the server's "error" string as the exception message, which
        // Ensure copies into Message and the dialog shows to the user.
        if (!response.IsSuccessStatusCode) throw new Exception(json.TryGetProperty("error", out var e) ? e.GetString()! : "License verification failed.");
        return json;
    }

    void Save(State s) { Vault.Write(JsonSerializer.Serialize(s)); state = s; }

    public async Task<bool> Ensure()
    {
        // Only a success within the last 60 seconds skips the network; an unauthorized state
        // re-queries on every call while a record exists.
        if (Authorized && DateTime.UtcNow - checkedAt < TimeSpan.FromSeconds(60)) return true;
        // A record with an empty key or instance, as Deactivate leaves or an Activate that failed
        // after its first Save, counts as not activated.
        if (state is null || state.Key.Length == 0 || state.Instance.Length == 0) { Authorized = false; return false; }
        try
        {
            var j = await Call("validate", new { key = state.Key, instance = state.Instance,
                device = state.Device });
            // Both flags must be true; a missing property throws and the catch below marks the PC
            // unauthorized.
            bool allowed = j.GetProperty("valid").GetBoolean() && j.GetProperty("entitlement").GetBoolean();
            Authorized = allowed;
            checkedAt = DateTime.UtcNow;
            Message = allowed ? "Nova Pro activated on this PC." : "Activate Nova to continue.";
        }
        catch (Exception e) { Authorized = false; Message = e.Message; }
        return Authorized;
    }

    public async Task Activate(string key)
    {
        // For example " nova-abc " becomes "NOVA-ABC" and passes the prefix check.
        key = key.Trim().ToUpperInvariant();
        if (!key.StartsWith("NOVA-")) throw new Exception("Enter a valid Nova license key.");
        // Reusing the stored device id keeps one identity across reactivations; a new GUID is made
        // only when no record was loaded.
        string device = state?.Device ?? Guid.NewGuid().ToString();
        // Saving with an empty instance first persists the device id even if the activate call
        // then fails.
        Save(new State(key, "", device));
        var j = await Call("activate", new { key, device,
            machine_name = Environment.MachineName, os = "Windows" });
        Save(new State(key, j.GetProperty("instance").GetProperty("id").GetString()!, device));
        // Clearing the timestamp stops a cached success from being returned without validating the
        // new instance.
        checkedAt = DateTime.MinValue;
        if (!await Ensure()) throw new Exception(Message);
    }

    public async Task Deactivate()
    {
        if (state is null) return;
        // If this call throws, the stored record and Authorized stay unchanged.
        await Call("deactivate", new { key = state.Key, instance = state.Instance });
        // The device id survives so a later Activate reports the same device.
        Save(new State("", "", state.Device));
        Authorized = false;
        checkedAt = DateTime.MinValue;
        Message = "Device deactivated.";
    }

    public async Task<bool> Prompt(IWin32Window owner)
    {
        if (await Ensure()) return true;
        using var form = new Form { Text = "Activate Nova Pro", ClientSize = new Size(540, 295), StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Background, ForeColor = Color.White, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(23) }; form.Controls.Add(stack);
        stack.Controls.Add(Theme.Label("Activate Nova Pro", 22, true));
        var key = new TextBox { Width = 480, UseSystemPasswordChar = true, PlaceholderText = "NOVA-… license key" }; stack.Controls.Add(key);
        var message = Theme.Label(Message, 9, false); message.MaximumSize = new Size(475, 65); stack.Controls.Add(message);
        var activate = Theme.Button("Activate this PC", () => { }, true);
        // The button is disabled while the request runs so repeated clicks cannot start parallel
        // activations; on failure the dialog stays open with the error text.
        activate.Click += async (_, _) => { activate.Enabled = false; try { await Activate(key.Text); key.Clear(); form.DialogResult = DialogResult.OK; form.Close(); } catch (Exception e) { message.Text = e.Message; } finally { activate.Enabled = true; } };
        stack.Controls.Add(activate);
        var row = Theme.Row(); row.Controls.Add(Theme.Button("Buy license", () => Open("/#pricing"), false)); row.Controls.Add(Theme.Button("Manage devices", () => Open("/#license"), false)); stack.Controls.Add(row);
        // Closing the dialog any other way yields DialogResult other than OK, so the method
        // returns false.
        form.AcceptButton = activate; return form.ShowDialog(owner) == DialogResult.OK && Authorized;
    }

    public static void Open(string path) => Process.Start(new ProcessStartInfo(Origin + path) { UseShellExecute = true });
    record State(string Key, string Instance, string Device);

    static class Vault
    {
        const string Target = "NovaDownloader.License.v1";

        public static string? Read()
        {
            // Type 1 matches the generic type used by Write, so the same target is found.
            if (!CredRead(Target, 1, 0, out var pointer))
            {
                int error = Marshal.GetLastWin32Error();
                if (error == 1168) return null; // ERROR_NOT_FOUND
                throw new Exception("Could not read Windows credential (" + error + ").");
            }
            try
            {
                var credential = Marshal.PtrToStructure<Credential>(pointer);
                // CredentialBlobSize counts bytes and each UTF-16 char takes two, so a 40-byte
                // blob yields 20 characters.
                return Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
            }
            finally { CredFree(pointer); }
        }

        public static void Write(string text)
        {
            nint blob = Marshal.StringToCoTaskMemUni(text);
            try
            {
                var credential = new Credential
                {
                    Type = 1, // generic
                    TargetName = Target,
                    CredentialBlobSize = (uint)Encoding.Unicode.GetByteCount(text),
                    CredentialBlob = blob,
                    Persist = 2, // local machine
                    UserName = "Nova"
                };
                if (!CredWrite(ref credential, 0))
                    throw new Exception("Could not save license to Windows Credential Manager.");
            }
            finally { Marshal.ZeroFreeCoTaskMemUnicode(blob); }
        }

        /// <summary>
        /// Field order follows the native CREDENTIALW layout; reordering fields would break
        /// marshalling to and from advapi32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Credential
        {
            public uint Flags, Type;
            public string TargetName, Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public nint CredentialBlob;
            public uint Persist, AttributeCount;
            public nint Attributes;
            public string? TargetAlias, UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredWrite(ref Credential credential, uint flags);
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredRead(string target, uint type, uint flags, out nint credential);
        [DllImport("advapi32.dll", EntryPoint = "CredFree")]
        static extern void CredFree(nint buffer);
    }
}
