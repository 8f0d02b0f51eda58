using System.Text;

namespace Agent.Core;

/// <summary>
/// Small string settings the whole agent shares — which internet to keep
/// working when the support session takes the default route, whether the
/// service may pick one on its own, whether the border stays up. Kept as
/// their own files so the tray, the status UI and the service always read the
/// same value.
/// </summary>
public static class AgentSettings
{
    public const string PreferredInternet = "preferred-internet";
    public const string AutoInternet = "auto-internet";
    public const string ShowBorder = "show-border";
    /// <summary>Whether the localhost-proxy/NAT sharing of the internet connection
    /// is on.</summary>
    public const string ShareInternet = "share-internet";
    public const string SessionCode = "session-code";

    public static string Directory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SymebexConnect");

    /// <summary>
    /// Each setting is its own file named after the setting with a ".txt" ending, in the same
    /// folder as the pending-restore record.
    /// </summary>
    private static string PathFor(string name) => Path.Combine(Directory, name + ".txt");

    public static string? Read(string name)
    {
        try
        {
            var path = PathFor(name);
            if (!File.Exists(path)) return null;
            var value = File.ReadAllText(path).Trim();
            // Blank content counts as unset, the same as a missing file.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch { return null; }
    }

    /// <summary>
    /// Failures are swallowed, so a later Read returns the old value, or null.
    /// </summary>
    public static void Write(string name, string value)
    {
        try
        {
            System.IO.Directory.CreateDirectory(AgentSettings.Directory);
            File.WriteAllText(PathFor(name), value);
        }
        catch { }
    }

    public static bool ReadFlag(string name, bool fallback) =>
        Read(name) is { } v ? v == "1" : fallback;

    public static void WriteFlag(string name, bool value) => Write(name, value ? "1" : "0");

    // ---- machine-scope settings (DPAPI, LocalMachine) -------------------
    //
    // The plain settings above are world-readable, which is right for "is the
    // border shown". A secret is not, so it is encrypted against the MACHINE,
    // which needs no user profile.

    private static string SecretPathFor(string name) => Path.Combine(Directory, name + ".sec");

    public static void WriteSecret(string name, string value)
    {
        try
        {
            System.IO.Directory.CreateDirectory(AgentSettings.Directory);
            // When encryption fails nothing is written, and any earlier .sec file keeps its value.
            if (!Dpapi.Protect(Encoding.UTF8.GetBytes(value), out var cipher)) return;
            File.WriteAllText(SecretPathFor(name), Convert.ToBase64String(cipher));
        }
        catch { }
    }

    public static string? ReadSecret(string name)
    {
        try
        {
            var path = SecretPathFor(name);
            if (!File.Exists(path)) return null;
            // Bad base64, a failed decrypt and a blank result all return null.
            var cipher = Convert.FromBase64String(File.ReadAllText(path).Trim());
            if (!Dpapi.Unprotect(cipher, out var plain)) return null;
            var value = Encoding.UTF8.GetString(plain).Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch { return null; }
    }

    public static void ClearSecret(string name)
    {
        try { File.Delete(SecretPathFor(name)); } catch { }
    }
}
