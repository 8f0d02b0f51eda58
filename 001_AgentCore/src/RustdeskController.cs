using System.Diagnostics;
using System.IO;

namespace Agent.Core;

/// <summary>
/// RustDesk, which devices connected before the move to TightVNC still have. Nothing new
/// is opened with it: it is only taken back, by stopping its service.
/// </summary>
public sealed class RustdeskController
{
    private const string ServiceName = "RustDesk";

    private readonly Action<string> _log;

    public RustdeskController(Action<string>? log = null)
    {
        _log = log ?? (_ => { });
    }

    public static bool Installed =>
        File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "RustDesk", "rustdesk.exe"));

    /// <summary>Stops the RustDesk service, so nobody can come in through it.</summary>
    public void Revoke()
    {
        Run("net", "stop " + ServiceName);
        var (got, output) = Run("sc", "query " + ServiceName);
        if (got && output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
            _log("rustdesk: COULD NOT stop the old remote access service - it may still be listening");
        else
            _log("rustdesk: old remote access closed");
    }

    private static (bool Ok, string Output) Run(string exe, string args)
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
            return (p.WaitForExit(20_000) && p.ExitCode == 0, so);
        }
        catch (Exception) { return (false, ""); }
    }
}
