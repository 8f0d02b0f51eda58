/*
 * Lets the user pick which network adapter to prefer, whether the app runs at sign-in, and two
 * stored on/off flags. The constructor fills every control while _loading is true, clears it, and
 * only then attaches the change handlers, so only later user edits reach the Run key or
 * AgentSettings. Adapters are listed at once as "(checking…)", and MarkInternetAsync then probes
 * them one at a time off the UI thread and relabels each entry as its result arrives.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Agent.Core;
using Microsoft.Win32;

namespace Agent.Ui;

/// <summary>
/// The small settings window. It answers the two questions a support call actually turns on:
/// which internet are we using (and is that internet really there), and will it be there next boot.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Under HKCU, Windows runs the command stored in each value of this key when the user signs
    /// in. RunName is this app's value there.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "SymebexConnect";

    /// <summary>
    /// Name of the adapter in use, supplied by the caller. It may be null, and it is listed even
    /// when the filters below would drop it.
    /// </summary>
    private readonly string? _currentInternet;
    private DispatcherTimer? _savedTimer;

    private static string StateDirectory => AgentSettings.Directory;

    public SettingsWindow(string? currentInternet)
    {
        InitializeComponent();
        _currentInternet = currentInternet;
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = "Version " + (version is null ? "1.0" : version.ToString(3));

        LoadAdapters();
        StartWithWindows.IsChecked = ReadRunKey();
        ShowBorder.IsChecked = ReadFlag(AgentSettings.ShowBorder, true);
        KeepSession.IsChecked = ReadFlag("keep-session", true);
        _loading = false;

        // These are attached after IsChecked was set above, so loading the stored values writes
        // nothing back.
        StartWithWindows.Checked += (_, _) => WriteRunKey(true);
        StartWithWindows.Unchecked += (_, _) => WriteRunKey(false);
        ShowBorder.Checked += (_, _) => WriteFlag(AgentSettings.ShowBorder, true);
        ShowBorder.Unchecked += (_, _) => WriteFlag(AgentSettings.ShowBorder, false);
        KeepSession.Checked += (_, _) => WriteFlag("keep-session", true);
        KeepSession.Unchecked += (_, _) => WriteFlag("keep-session", false);
        PreferredInternet.SelectionChanged += PreferredInternet_SelectionChanged;
    }

    /// <summary>Every internet this PC could use, shown with whether that internet really works.</summary>
    private void LoadAdapters()
    {
        var candidates = new List<(string Name, string? Ip)>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Only adapters that are up, are not loopback, do not match the excluded description
            // and have a usable IPv4 address are listed. A repeated name keeps its first entry.
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (ni.Description.Contains("Tailscale", StringComparison.OrdinalIgnoreCase)) continue;
            var ip = FirstIpv4(ni);
            if (ip is null) continue;
            if (candidates.All(c => c.Name != ni.Name)) candidates.Add((ni.Name, ip));
        }
        // The adapter in use goes first even if it was filtered out, with its IPv4 looked up by
        // name, which may still be null.
        if (_currentInternet != null && candidates.All(c => c.Name != _currentInternet))
            candidates.Insert(0, (_currentInternet, FirstIpv4Named(_currentInternet)));

        foreach (var (name, _) in candidates)
        {
            // No "(internet)" / "(no internet)" until the check has actually run: marking every
            // entry as broken while we wait would invite exactly the click we are trying to prevent.
            PreferredInternet.Items.Add(new ComboBoxItem { Content = name + "   (checking…)", Tag = name });
        }

        // The saved choice wins if it is still listed; otherwise the adapter in use, then the
        // first candidate. With no candidates, the default tuple gives a null name and SelectByTag
        // does nothing.
        var saved = ReadText(AgentSettings.PreferredInternet);
        SelectByTag(
            saved != null && candidates.Any(c => c.Name == saved)
                ? saved
                : _currentInternet ?? candidates.FirstOrDefault().Name);
        // Not awaited, so the constructor returns while the probes run.
        _ = MarkInternetAsync(candidates);
    }

    /// <summary>Selects the entry whose tag is this name.</summary>
    private void SelectByTag(string? name)
    {
        if (name == null) return;
        foreach (var entry in PreferredInternet.Items)
            if (entry is ComboBoxItem item && item.Tag is string tag && tag == name)
            {
                PreferredInternet.SelectedItem = item;
                return;
            }
    }

    /// <summary>
    /// Label an internet with whether it actually carries traffic, without freezing the window.
    /// </summary>
    private async Task MarkInternetAsync(List<(string Name, string? Ip)> candidates)
    {
        foreach (var (name, knownIp) in candidates)
        {
            // knownIp is null only for the inserted current entry, which gets a fresh lookup here.
            // Without an address it is marked "(no internet)" without a probe.
            var ip = knownIp ?? FirstIpv4Named(name);
            var ok = ip != null && await Task.Run(() => NetworkInspector.ReachesInternet(ip));
            // Entries are matched by tag, not position, because the current adapter may have been
            // inserted at index 0.
            Dispatcher.Invoke(() =>
            {
                foreach (var entry in PreferredInternet.Items)
                    if (entry is ComboBoxItem item && item.Tag is string tag && tag == name)
                        item.Content = name + (ok ? "   (internet)" : "   (no internet)");
            });
        }
    }

    private void ShowSaved()
    {
        SavedNote.Visibility = Visibility.Visible;
        // Stopping the earlier timer keeps its tick from hiding the note early, so the note stays
        // up 2.5 s after the latest save.
        _savedTimer?.Stop();
        _savedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _savedTimer.Tick += (_, _) => { SavedNote.Visibility = Visibility.Collapsed; _savedTimer?.Stop(); };
        _savedTimer.Start();
    }

    private static string? FirstIpv4(NetworkInterface ni)
    {
        try
        {
            // Link-local 169.254.x.x addresses are skipped. An exception counts as having no
            // address.
            return ni.GetIPProperties().UnicastAddresses
                .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork
                    && !u.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                ?.Address.ToString();
        }
        catch (Exception) { return null; }
    }

    private static string? FirstIpv4Named(string name)
    {
        // The name match here ignores case, unlike the exact comparison used when building the
        // list.
        var ni = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        return ni is null ? null : FirstIpv4(ni);
    }

    private static string? ReadText(string name) => AgentSettings.Read(name);
    private static void WriteText(string name, string value) => AgentSettings.Write(name, value);

    private static bool ReadFlag(string name, bool fallback) => AgentSettings.ReadFlag(name, fallback);
    private static void WriteFlag(string name, bool value) => AgentSettings.WriteFlag(name, value);

    private static bool ReadRunKey()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // The entry counts as on whenever the value exists, whatever its content. A read error
            // counts as off.
            return key?.GetValue(RunName) != null;
        }
        catch (Exception) { return false; }
    }

    private void WriteRunKey(bool on)
    {
        if (_loading) return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (key is null) return;
            // The path is quoted so the command still works if it contains spaces. DeleteValue
            // with false does not throw when the value is absent, and a missing key leaves things
            // as they were.
            if (on) key.SetValue(RunName, "\"" + Environment.ProcessPath + "\"");
            else key.DeleteValue(RunName, false);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, "Could not change that: " + ex.Message, "Symebex Connect");
        }
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first keeps the shell open from failing before anything has been
            // written there.
            Directory.CreateDirectory(StateDirectory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(StateDirectory)
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, "Could not open the folder: " + ex.Message, "Symebex Connect");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private bool _loading = true;
    private void PreferredInternet_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made while the stored choice is being loaded, so only the
        // user's own picks are written and confirmed.
        if (_loading) return;     // do not rewrite the choice we are loading
        if (PreferredInternet.SelectedItem is ComboBoxItem item && item.Tag is string name)
        {
            WriteText(AgentSettings.PreferredInternet, name);
            ShowSaved();
        }
    }
}
