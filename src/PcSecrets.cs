/*
 * Stores named secret strings in a JSON file in the launcher's folder. Each value is encrypted
 * with Windows data protection for the current user, under a key made from machine name, user name
 * and the given name. Get reads the whole file and decrypts one entry. Set reads, changes and
 * rewrites the whole file, keeping entries for other machines and logins. One lock serialises
 * these calls within the process.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OrbitLauncher;

/// <summary>
/// Private sign-in details kept on THIS computer only. The values are encrypted for this computer and this
/// account (Windows data protection); on any other computer, or under another login, they simply cannot be
/// read back.
/// </summary>
internal static class PcSecrets
{
    public const string FileName = "OrbitLauncher this PC.dat";

    /// <summary>
    /// Protect and Unprotect must use the same entropy; with different bytes every stored value
    /// fails to decrypt and Get returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Orbit Launcher private settings");
    private static readonly object Lock = new();

    private static string DataFile => Path.Combine(Store.BaseDir, FileName);

    /// <summary>A name only this computer and this login could make up, so switching logins never picks up another one's.</summary>
    private static string KeyFor(string name)
        => (Environment.MachineName + "\\" + Environment.UserName + "\\" + name).ToLowerInvariant();

    /// <summary>
    /// A missing file, bad JSON or a failed read give an empty dictionary, except that a failed
    /// read with forWrite set throws.
    /// </summary>
    private static Dictionary<string, string> ReadAll(bool forWrite = false)
    {
        if (!File.Exists(DataFile)) return new(StringComparer.OrdinalIgnoreCase);
        string text;
        try { text = File.ReadAllText(DataFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // When reading before a write fails, carrying on would silently replace the file
            // and throw away the other accounts' sign-ins.
            if (forWrite) throw new IOException("Couldn't read " + FileName + ": " + ex.Message, ex);
            return new(StringComparer.OrdinalIgnoreCase);
        }
        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(text);
            // Rewrapped so lookups ignore case, matching the lower-cased keys KeyFor builds.
            return parsed == null ? new(StringComparer.OrdinalIgnoreCase) : new(parsed, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException) { return new(StringComparer.OrdinalIgnoreCase); }
    }

    private static void WriteAll(Dictionary<string, string> all)
    {
        // An empty dictionary deletes the file instead of writing an empty object.
        if (all.Count == 0) { if (File.Exists(DataFile)) File.Delete(DataFile); return; }
        // Written to a temporary file and then moved over the real one, so a failed write leaves
        // the previous file in place.
        string tmp = DataFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, DataFile, true);
    }

    public static string? Get(string name)
    {
        lock (Lock)
        {
            if (!ReadAll().TryGetValue(KeyFor(name), out string? cipher)) return null;
            try
            {
                // A value that is not valid Base64, or that this login cannot decrypt, gives null,
                // the same as no entry.
                byte[] clear = ProtectedData.Unprotect(Convert.FromBase64String(cipher), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(clear);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
        }
    }

    public static void Set(string name, string? value)
    {
        lock (Lock)
        {
            // Read with forWrite, so an unreadable file stops the write instead of replacing it.
            var all = ReadAll(true);
            if (value == null)
            {
                if (!all.Remove(KeyFor(name))) return;           // nothing stored: nothing to write
            }
            else
            {
                byte[] clear = Encoding.UTF8.GetBytes(value);
                all[KeyFor(name)] = Convert.ToBase64String(ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser));
            }
            WriteAll(all);
        }
    }
}
