using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Agent.Core;

/// <summary>
/// Opens and closes the screen-sharing service for a remote session.
///
/// TightVNC, because its server is driven almost entirely from the registry: a session is
/// "write a password, start the service" and a clean stop is "clear the password, stop the
/// service". There is no GUI in the path.
///
/// Nothing listens on the public network: every grant writes an IP access control list that
/// admits the tailnet range and refuses the rest, and each session gets a fresh password.
/// </summary>
public sealed class VncController
{
    /// <summary>
    /// The letters i, l, o and the digits 0, 1 are left out so a password copied by eye is not
    /// misread. 31 characters in all.
    /// </summary>
    private const string Alphabet = "abcdefghjkmnpqrstuvwxyz23456789";
    private const int PasswordLength = 8;
    public const int Port = 5900;
    private const string ServiceName = "tvnserver";
    private const string RegPath = "SOFTWARE\\TightVNC\\Server";
    private const string TailnetOnly = "100.64.0.0-100.127.255.255:0\n0.0.0.0-255.255.255.255:1";

    /// <summary>
    /// Fixed install paths are tried first. The "vnc-path" setting is only a fallback, and it still
    /// has to exist on disk.
    /// </summary>
    private static readonly string[] ExePaths =
    {
        "C:\\Program Files\\TightVNC\\tvnserver.exe",
        "C:\\Program Files (x86)\\TightVNC\\tvnserver.exe",
    };

    private readonly Action<string> _log;

    public VncController(Action<string>? log = null)
    {
        // A no-op logger, so _log can be called without null checks.
        _log = log ?? (_ => { });
    }

    public static string? ExePath()
    {
        foreach (var p in ExePaths) if (File.Exists(p)) return p;
        var recorded = AgentSettings.Read("vnc-path");
        return recorded is not null && File.Exists(recorded) ? recorded : null;
    }

    public static bool Installed => ExePath() is not null;

    // ---- session

    /// <summary>
    /// Opens a session and returns its password, or null if it could not be opened.
    ///
    /// watch: the session password only grants view-only access (PasswordViewOnly), and the
    /// full-access password is cleared.
    /// </summary>
    public string? Grant(string mode)
    {
        if (ExePath() is null)
        {
            _log("vnc: TightVNC is not installed, nothing to share");
            return null;
        }

        // Any mode other than exactly "watch", including null, grants full access.
        var viewOnly = mode == "watch";
        var password = NewPassword();
        try
        {
            // CreateSubKey under HKLM needs administrative rights. A failure throws and is caught
            // below, and the method returns null.
            using var key = Registry.LocalMachine.CreateSubKey(RegPath, writable: true);
            if (key is null)
            {
                _log("vnc: could not open the TightVNC settings");
                return null;
            }

            key.SetValue("RfbPort", Port, RegistryValueKind.DWord);
            key.SetValue("AcceptRfbConnections", 1, RegistryValueKind.DWord);
            key.SetValue("UseVncAuthentication", 1, RegistryValueKind.DWord);
            // The access list is rewritten on every grant, so a value changed between sessions is
            // restored before the service starts.
            key.SetValue("IpAccessControl", TailnetOnly, RegistryValueKind.String);

            key.SetValue("AlwaysShared", 1, RegistryValueKind.DWord);
            key.SetValue("NeverShared", 0, RegistryValueKind.DWord);
            key.SetValue("DisconnectClients", 0, RegistryValueKind.DWord);

            if (viewOnly)
            {
                key.SetValue("PasswordViewOnly", Obfuscate(password), RegistryValueKind.Binary);
                // Only one kind of password exists at a time. Removing the other kind stops a
                // previous session's password from still working.
                key.DeleteValue("Password", throwOnMissingValue: false);
            }
            else
            {
                key.SetValue("Password", Obfuscate(password), RegistryValueKind.Binary);
                key.DeleteValue("PasswordViewOnly", throwOnMissingValue: false);
            }
        }
        catch (Exception e)
        {
            _log("vnc: could not write the settings - " + e.Message);
            return null;
        }

        // The registry is written before the service starts, and StartService reloads, so a server
        // that is already running also takes the new password.
        if (!StartService())
        {
            _log("vnc: the screen sharing service would not start");
            return null;
        }
        _log("vnc: " + (viewOnly ? "view-only" : "full") + " access opened on port " + Port);
        // The caller gets the plain password. The registry only ever holds the transformed form.
        return password;
    }

    /// <summary>
    /// Closes the session: the password is wiped FIRST, then the service stops.
    /// Closing it also drops any session that is in flight.
    /// </summary>
    public void Revoke()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegPath, writable: true);
            if (key is not null)
            {
                // The password is wiped before the stop is attempted, so a failed stop still
                // leaves no session password for the next start.
                key.SetValue("Password", Obfuscate(""), RegistryValueKind.Binary);
                key.DeleteValue("PasswordViewOnly", throwOnMissingValue: false);
            }
        }
        catch (Exception e) { _log("vnc: could not clear the password - " + e.Message); }

        // The result is only logged. Revoke gives its caller no success flag.
        if (StopService()) _log("vnc: access closed");
        else _log("vnc: COULD NOT stop the screen sharing service - it may still be listening");
    }

    /// <summary>
    /// Startup cleanup, run before the relay connects.
    ///
    /// On a system with no TightVNC, or with the service not running, this is a no-op.
    ///
    /// A unit that lost power mid-session regains nothing - the password is wiped, so the
    /// screen stays closed.
    /// </summary>
    public void EnsureClosed()
    {
        if (ExePath() is null) return;
        if (!ServiceIsRunning()) return;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegPath, writable: true);
            // key is null when TightVNC has never created its settings key. Then there is nothing
            // to clear.
            key?.SetValue("Password", Obfuscate(""), RegistryValueKind.Binary);
            key?.DeleteValue("PasswordViewOnly", throwOnMissingValue: false);
        }
        catch (Exception) { }
        if (StopService()) _log("vnc: screen sharing was running at startup - stopped it");
    }

    // ---- internals

    private static string NewPassword()
    {
        var chars = new char[PasswordLength];
        var bytes = RandomNumberGenerator.GetBytes(PasswordLength);
        // Each random byte picks a character modulo 31. Example: byte 40 gives 40 % 31 = 9, which
        // is 'k'.
        for (var i = 0; i < PasswordLength; i++) chars[i] = Alphabet[bytes[i] % Alphabet.Length];
        return new string(chars);
    }

    /// <summary>TightVNC's 8-byte DES obfuscation of a password, as written into the
    /// registry.</summary>
    private static byte[] Obfuscate(string password)
    {
        var padded = new byte[PasswordLength];
        var raw = Encoding.ASCII.GetBytes(password ?? "");
        // A null password is treated as empty. Shorter input is zero-padded to 8 bytes and longer
        // input is truncated.
        Array.Copy(raw, padded, Math.Min(raw.Length, PasswordLength));

        var key = new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF };
        using var des = DES.Create();
        des.Mode = CipherMode.ECB;
        // No padding is needed because the input is always exactly one 8-byte block, and the
        // output is 8 bytes as well.
        des.Padding = PaddingMode.None;
        des.Key = key;
        using var enc = des.CreateEncryptor();
        return enc.TransformFinalBlock(padded, 0, PasswordLength);
    }

    private bool StartService()
    {
        // net start fails when the service is already running. That is why its result is ignored
        // and the reload plus the status query decide.
        Run("net", "start " + ServiceName);

        // The service reads the registry at start. Anything written since then - a new
        // session's password - means the running server and the registry disagree, so make
        // the running server re-read it rather than trusting that it noticed.
        var exe = ExePath();
        if (exe is not null) Run(exe, "-controlservice -reload");

        return ServiceIsRunning();
    }

    /// <summary>
    /// Success is judged by querying afterwards, not by the exit code of net stop.
    /// </summary>
    private bool StopService() { Run("net", "stop " + ServiceName); return !ServiceIsRunning(); }

    private bool ServiceIsRunning()
    {
        var (got, output) = RunCapture("sc", "query " + ServiceName);
        return got && output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }

    internal static (bool Ok, string Output) RunCapture(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return (false, "");
            var so = p.StandardOutput.ReadToEnd();
            // A process still running after 20 seconds counts as failure.
            return (p.WaitForExit(20_000) && p.ExitCode == 0, so);
        }
        catch (Exception) { return (false, ""); }
    }

    private bool Run(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return false;

            // Drain the output so the child cannot block on a full pipe.
            p.StandardOutput.ReadToEnd();
            return p.WaitForExit(20_000) && p.ExitCode == 0;
        }
        catch (Exception) { return false; }
    }
}
