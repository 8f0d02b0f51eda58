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
        VncController.RunCapture("net", "stop " + ServiceName);
        var (got, output) = VncController.RunCapture("sc", "query " + ServiceName);
        if (got && output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
            _log("rustdesk: COULD NOT stop the old remote access service - it may still be listening");
        else
            _log("rustdesk: old remote access closed");
    }
}
