using System.Net.Http;
using System.Text.Json;

namespace Agent.Core;

/// <summary>
/// Put the machine back the way the visit found it: end the running session,
/// put the adapter back on DHCP, restore the interface metric, close screen
/// access, and leave the support network.
/// </summary>
public static class Cleanup
{
    /// <summary>
    /// Each step has its own try, so one failure never stops the later ones. The result lists what
    /// was done, joined with "; ".
    /// </summary>
    public static async Task<string> RunAsync(
        Action<string>? log = null, CancellationToken ct = default)
    {
        log ??= _ => { };
        var done = new List<string>();

        // 1. YOUR session. Only the running agent knows it, so first ask it to
        //    end it itself. Failing that, undo what is recorded on disk from here.
        try
        {
            var reply = await PipeClient.SendAsync(
                new PipeRequest { Command = "stop" }, 30000);
            if (reply.Ok) { done.Add("ended the running session"); log("cleanup: the running agent stopped its session"); }
        }
        catch (Exception ex) { log($"cleanup: no running agent to stop ({ex.Message})"); }

        // 2. The customer's machine, so they get their connection back.
        var addresses = new AddressManager();
        try
        {
            // Returns null when no record is on disk or the restore fails, so nothing is added to
            // the summary then.
            var restored = await addresses.RestoreLeftoversAsync(ct);
            if (restored is not null)
            {
                done.Add($"put {restored.InterfaceName} back on DHCP");
                log($"cleanup: restored {restored.InterfaceName}");
            }
        }
        catch (Exception ex) { log($"cleanup: address restore failed - {ex.Message}"); }

        try
        {
            new InternetGuard(log).Restore();
            // Counted as done whenever Restore does not throw.
            done.Add("restored the interface metric");
        }
        catch (Exception ex) { log($"cleanup: metric restore failed - {ex.Message}"); }

        try
        {
            if (VncController.Installed)
            {
                new VncController(log).Revoke();
                done.Add("closed screen sharing");
            }
            // A device that was connected before the move to TightVNC has
            // RustDesk still in it. Take that back too.
            if (RustdeskController.Installed)
            {
                new RustdeskController(log).Revoke();
                done.Add("closed the old remote access");
            }
        }
        catch (Exception ex) { log($"cleanup: revoking screen access failed - {ex.Message}"); }

        // 3. Leave the support network and sign out of it.
        try
        {
            var tailscale = new TailscaleController();
            await tailscale.SetRoutesAsync(Array.Empty<string>(), ct);

            var (down, downOutput) = await tailscale.DownAsync(ct);
            if (down)
            {
                done.Add("left the support network");
            }
            else
            {
                // A failed down still goes into the summary, in capitals, so the caller sees it. A
                // failed logout is only logged.
                done.Add("COULD NOT leave the support network");
                log($"cleanup: tailscale down failed - {downOutput}");
            }

            var (loggedOut, logoutOutput) = await tailscale.LogoutAsync(ct);
            if (loggedOut)
                done.Add("signed out of the support network");
            else
                log($"cleanup: tailscale logout failed - {logoutOutput}");
        }
        catch (Exception ex) { log($"cleanup: tailscale down failed - {ex.Message}"); }

        // "nothing to undo" means no step reported anything, not that every step was checked and
        // clean.
        var summary = done.Count == 0 ? "nothing to undo" : string.Join("; ", done);
        log($"cleanup: {summary}");
        return summary;
    }
}
