using System.Windows;

namespace Agent.Ui;

/// <summary>
/// The program's start. It starts the agent, shows the dashboard, and when the dashboard
/// really closes (Quit in the tray) it stops the agent, which ends the session and puts
/// the computer back.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// A preview only draws a made-up state. It leaves the agent alone: starting it would
    /// recover or resume a real session, and stopping it on the way out would end that session.
    /// </summary>
    private static bool IsPreview(string[] args) => args.Contains("--preview");

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (!IsPreview(e.Args))
        {
            // The agent is up before the dashboard asks it anything. If it cannot start,
            // the dashboard still opens and says the service is not running.
            try { await AgentHost.StartAsync(); }
            catch (Exception ex) { AgentHost.Log("could not start the agent: " + ex.Message); }
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Waited for on a pool thread: the dispatcher is blocked here, so anything in the
        // agent that came back to it would never finish.
        try { Task.Run(AgentHost.StopAsync).GetAwaiter().GetResult(); }
        catch (Exception ex) { AgentHost.Log("could not stop the agent: " + ex.Message); }
        base.OnExit(e);
    }
}
