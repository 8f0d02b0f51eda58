/*
 * Runs the main dashboard of a desktop client whose session is held by a separate background
 * service, reached only through PipeClient requests. A three-second timer sends a status request,
 * and Render repaints every panel from the returned AgentState, which it keeps in _lastState so
 * click handlers can act on the latest report without asking again. Action handlers send commands
 * such as start, stop, remote, console, setaddress, shareinternet and check, set _busy so the poll
 * does not paint over them, and render the state that comes back. Closing the window while
 * connected hides it to a tray icon. A --preview argument renders a built-in sample state with no
 * polling or tray.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Agent.Core;
using Microsoft.Web.WebView2.Core;
using WinFormsIcon = System.Drawing.Icon;
using WinFormsMenu = System.Windows.Forms.ContextMenuStrip;
using WinFormsMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsSeparator = System.Windows.Forms.ToolStripSeparator;

namespace Agent.Ui
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Poll interval for the status request. Each tick calls RefreshAsync, which does nothing
        /// while _busy is set.
        /// </summary>
        private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Set while an action request is in flight, so a poll tick cannot render an older status
        /// over the action's own reply.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set by PreviewState from the scene name and read once in the preview Loaded handler.
        /// They are static only because PreviewState is static.
        /// </summary>
        private static bool _previewDialog;
        private static bool _previewChat;
        private static bool _previewSettings;
        /// <summary>
        /// Adapter list last fetched from the service. Empty until the first successful "adapters"
        /// request, and kept as it is when a later fetch fails or returns no list.
        /// </summary>
        private List<EquipmentAdapter> _adapters = new();
        public MainWindow()
        {
            InitializeComponent();
            // The tick handler is async void. Each tick starts a refresh, and _busy rather than
            // the timer decides whether it does anything.
            _poll.Tick += async (_, _) => await RefreshAsync();
            // A non-null preview state means the window runs as a static mock-up. The preview
            // branch returns before the poll, the tray and the Closing handler are wired, so a
            // preview window closes normally and never contacts the service.
            var preview = PreviewState();
            if (preview != null)
            {
                Loaded += (_, _) =>
                {
                    Render(preview);
                    // The address dialog only opens for the "address" scene, which is also the one
                    // scene that sets AwaitingAddress.
                    if (preview.AwaitingAddress && _previewDialog)
                        new AddressWindow("Ethernet 10") { Owner = this }.ShowDialog();
                    if (_previewChat)
                        SetChat(open: true);
                    if (_previewSettings)
                        new SettingsWindow(preview.InternetAdapter) { Owner = this }.Show();
                };
                return;
            }
            // The first refresh is awaited before the timer starts, so the first tick never
            // overlaps the initial status request.
            Loaded += async (_, _) => { await RefreshAsync(); _poll.Start(); CodeBox.Focus(); };
            // The tray is allowed to fail. The service still runs, so the
            // session itself is unaffected, and the worst that happens is
            // that closing the window actually exits.
            Loaded += (_, _) => SetUpTray();
            // Only the live path hooks Closing, so hiding to the tray applies only when a service
            // is being polled.
            Closing += MainWindow_Closing;
            // Disposing the notify icon on close removes it from the notification area instead of
            // leaving a stale icon behind.
            Closed += (_, _) => { _tray?.Dispose(); _tray = null; };
        }

        // ---- tray ---------------------------------------------------------
        private WinFormsNotifyIcon? _tray;
        private bool _reallyExit;
        private void SetUpTray()
        {
            // Any failure, for example in extracting the icon from the process path, leaves _tray
            // null. MainWindow_Closing treats a null tray as "no tray", so the window then closes
            // for real.
            try
            {
                _tray = new WinFormsNotifyIcon
                {
                    Icon = WinFormsIcon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
                    Text = "Symebex Connect",
                    Visible = true
                };
                _tray.DoubleClick += (_, _) => ShowDashboard();
                var menu = new WinFormsMenu();
                menu.Items.Add("Open Symebex Connect", null, (_, _) => ShowDashboard());
                menu.Items.Add(new WinFormsSeparator());
                // Quit sets _reallyExit before Close so MainWindow_Closing lets this close through
                // instead of hiding the window again.
                menu.Items.Add("Quit", null, (_, _) => { _reallyExit = true; Close(); });
                _tray.ContextMenuStrip = menu;
            }
            catch (Exception) { _tray = null; }
        }
        private void ShowDashboard()
        {
            // Show undoes a tray Hide, and setting WindowState to Normal undoes a minimise.
            Show();
            WindowState = WindowState.Normal;
            Activate();
            // Switching Topmost on and straight off lifts the window above others without leaving
            // it pinned on top.
            Topmost = true;
            Topmost = false;
        }
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The connection is held by the service, not by this window,
            // so closing the window is how the engineer gets out of the
            // way, not how they disconnect. Quit is the tray menu's job.
            if (_reallyExit || _tray == null || _lastState?.Connected != true) return;
            // The close is cancelled and the window hidden only when all three conditions hold:
            // this is not a Quit, a tray exists to bring the window back, and the last report says
            // connected. In every other case the window closes normally.
            e.Cancel = true;
            Hide();
            // The balloon is only a hint, so any failure showing it is ignored and the window
            // stays hidden.
            try
            {
                _tray.BalloonTipTitle = "Still connected";
                _tray.BalloonTipText = "The job is still running. Open Symebex Connect from here when you need it.";
                _tray.ShowBalloonTip(4000);
            }
            catch (Exception) { }
        }
        private static AgentState? PreviewState()
        {
            // The scene is the argument after --preview. For example "--preview chat" gives
            // "chat", and a bare "--preview" at the end gives "working".
            var args = Environment.GetCommandLineArgs();
            var i = Array.FindIndex(args, a => a == "--preview");
            if (i < 0) return null;
            var scene = i + 1 < args.Length ? args[i + 1] : "working";
            // A connected sample state with a tunnel address. The switch below adjusts it per
            // scene, and any unrecognised name, "working" included, takes the default branch.
            var s = new AgentState
            {
                Connected = true,
                SessionCode = "K7F-P29",
                TrackingCode = "V7DEF30",
                SiteName = "Tampa, FL - Installation",
                VisitTitle = "Fortinet firewall staging",
                TailnetIp = "100.64.0.17",
                InternetAdapter = "Wi-Fi",
                Heartbeats = 42,
                ChatUrl = "https://portal.example/e/EXAMPLE/chat",
                ChatUnread = 2,
                ChatLastSender = "Sam",
                ChatLastAt = DateTime.UtcNow.AddMinutes(-4).ToString("o"),
            };
            // Only these three scenes open extra windows. Every other scene just renders.
            _previewDialog = scene == "address";
            _previewChat = scene == "chat";
            _previewSettings = scene == "settings";
            switch (scene)
            {
                case "unreachable":
                    // The exact case the reachability check exists to catch:
                    // a static IP is set, an adapter is holding it, and
                    // nothing can reach the device. Shown because it would
                    // otherwise only be discovered with the support team on the line.
                    s.Sharing.Add("192.168.91.0/24");
                    s.EquipmentIp = "192.168.91.90";
                    s.OurIp = "192.168.91.100";
                    s.EquipmentReachable = false;
                    break;
                case "control":
                case "watch":
                    s.Sharing.Add("192.168.91.0/24");
                    s.EquipmentIp = "192.168.91.90";
                    s.EquipmentReachable = true;
                    s.Remote = new RemoteControl { State = scene == "control" ? "controlling" : "watching", Mode = scene == "control" ? "control" : "watch", Who = "Alex Morgan", Since = DateTime.UtcNow.AddMinutes(-8).ToString("o") };
                    break;
                case "waiting":
                case "address":
                    s.AwaitingAddress = true;
                    break;
                // "nocable" keeps the sample unchanged: connected, nothing shared and not awaiting
                // an address, which renders the "Nothing shared yet" case.
                case "nocable":
                    break;
                // Clearing Connected and SessionCode while setting EndedNotice drives Render into
                // its end-of-session panel.
                case "ended":
                    s.Connected = false;
                    s.SessionCode = null;
                    s.EndedNotice = "This session reached its time limit.";
                    break;
                default:
                    s.Sharing.Add("192.168.1.0/24");
                    break;
            }
            return s;
        }

        // ---- refresh ------------------------------------------------------
        private async Task RefreshAsync()
        {
            // Skipped while an action is in flight. The action renders its own reply, and the next
            // tick picks up any later change.
            if (_busy) return;
            var response = await PipeClient.SendAsync(new PipeRequest { Command = "status" });
            // A failed request or a reply without state changes only the footer line and leaves
            // every panel as the last good render drew it.
            if (!response.Ok || response.State is null)
            {
                StatusLine.Text = response.Message ?? "The Symebex Connect service is not running.";
                return;
            }
            Render(response.State);
        }

        /// Set by Render, so anything that opens a dialog of its own can
        /// answer at once instead of waiting for the next poll. It is also
        /// what the service last reported, so nothing needs asking again.
        private AgentState? _lastState;

        private void Render(AgentState s)
        {
            // Stored first so anything that Render triggers, and every later click handler, sees
            // the state that is being drawn.
            _lastState = s;
            // With no session, the border, the consent dialog and the work panel are all torn
            // down, and the method returns before any of the connected sections run.
            if (!s.Connected)
            {
                ScreenBorder.Dismiss();          // No session means no control.
                CloseConsent();                  // And no call still waiting to be answered.
                WorkPanel.Visibility = Visibility.Collapsed;
                DisconnectButton.Visibility = Visibility.Collapsed;
                JobCode.Text = "";
                JobDivider.Visibility = Visibility.Collapsed;
                SessionCodeBox.Visibility = Visibility.Collapsed;
                SessionCodeLabel.Visibility = Visibility.Collapsed;
                var ended = !string.IsNullOrWhiteSpace(s.EndedNotice);
                // The end-of-session panel shows until EnterNewCode_Click sets _endedDismissed.
                // After that the code entry page comes back, but the title and footer still
                // mention the notice for as long as the service reports it.
                if (ended && !_endedDismissed)
                {
                    EndedPanel.Visibility = Visibility.Visible;
                    CodePanel.Visibility = Visibility.Collapsed;
                    JobTitle.Text = "Session ended";
                    StatusLine.Text = s.EndedNotice;
                    EndedMessage.Text = s.EndedNotice!;
                }
                else
                {
                    EndedPanel.Visibility = Visibility.Collapsed;
                    CodePanel.Visibility = Visibility.Visible;
                    JobTitle.Text = ended ? "Session ended" : "Not connected";
                    StatusLine.Text = ended ? s.EndedNotice! : "Nothing is connected until a code is entered";
                }
                return;
            }
            // Reset on any connected state, so the next session's end shows its panel again.
            _endedDismissed = false;
            CodePanel.Visibility = Visibility.Collapsed;
            EndedPanel.Visibility = Visibility.Collapsed;
            WorkPanel.Visibility = Visibility.Visible;
            DisconnectButton.Visibility = Visibility.Visible;

            // The adapter fetch is asked for once per window lifetime and is not awaited. This
            // render's combo is built from whatever list is already loaded, and the fetched list
            // appears from the next render or when the drop-down opens.
            if (_adapters.Count == 0 && !_adaptersAsked)
            {
                _adaptersAsked =  true;
                RefreshAdaptersAsync();
            }

            JobCode.Text = s.TrackingCode ?? "";
            JobDivider.Visibility = string.IsNullOrWhiteSpace(s.TrackingCode) ? Visibility.Collapsed : Visibility.Visible;
            // The visit title is preferred, then the site name, then an empty string. The tooltip
            // repeats it for titles too long for the header.
            JobTitle.Text = !string.IsNullOrWhiteSpace(s.VisitTitle) ? s.VisitTitle : s.SiteName ?? "";
            JobTitle.ToolTip = JobTitle.Text;
            var hasSession = !string.IsNullOrWhiteSpace(s.SessionCode);
            SessionCode.Text = s.SessionCode ?? "";
            SessionCodeBox.Visibility = hasSession ? Visibility.Visible : Visibility.Collapsed;
            SessionCodeLabel.Visibility = hasSession ? Visibility.Visible : Visibility.Collapsed;

            // ---- hero ----
            var hasTunnel = !string.IsNullOrWhiteSpace(s.TailnetIp);
            // The tunnel is judged only by whether a tunnel address was reported, not by the
            // Connected flag.
            if (hasTunnel)
            {
                HeroState.Text = "Connected";
                HeroState.Foreground = (Brush)FindResource("StateWorking");
                HeroRing.Stroke = (Brush)FindResource("StateWorking");
                HeroDetail.Text = "Your session is alive. You can leave this window open.";
            }
            else
            {
                HeroState.Text = "Not connected";
                HeroState.Foreground = (Brush)FindResource("StateWaiting");
                HeroRing.Stroke = (Brush)FindResource("StateWaiting");
                HeroDetail.Text = "This computer is not on the support network, so the team cannot reach it. Check that Tailscale is running.";
            }
            // The adapter name is shown alone, or followed by the SSID when one is reported, for
            // example "Wi-Fi - Office". "Not found" is shown when no internet adapter is reported.
            InternetFact.Text = s.InternetAdapter == null ? "Not found"
                : s.WifiSsid == null ? s.InternetAdapter : $"{s.InternetAdapter} - {s.WifiSsid}";
            // The tooltip reports the last guard event and how long ago it happened, but only when
            // at least one occurred and it carried a message.
            InternetFact.ToolTip = s.InternetAdapter == null ? "No internet connection detected"
                : s.GuardEvents > 0 && s.GuardMessage != null ? $"{s.GuardMessage} - {Ago(s.GuardAt)}"
                : "Nothing else can take this over";

            // ---- share ----
            if (s.Sharing.Count > 0)
            {
                SelectAdapter(s.EquipmentAdapter, (Describe(s.EquipmentAdapter, s.EquipmentCard) is { Length: > 0 } described ? described[" on ".Length..] : string.Join(", ", s.Sharing)));
                var on = Describe(s.EquipmentAdapter, s.EquipmentCard);
                // EquipmentReachable has three states: false means a check found the device
                // silent, true means it answered, and null means no check result, which shows this
                // PC's and the gateway's addresses instead.
                if (s.EquipmentReachable == false)
                {
                    ShareDetail.Text = $"{s.EquipmentIp} is not answering{on}";
                    DotShare.Fill = (Brush)FindResource("StateWaiting");
                }
                else if (s.EquipmentReachable == true)
                {
                    ShareDetail.Text = $"{s.EquipmentIp} is answering{on}";
                    DotShare.Fill = (Brush)FindResource("StateWorking");
                }
                else
                {
                    var where = new List<string>();
                    if (!string.IsNullOrEmpty(s.EquipmentCardIp)) where.Add($"this PC {s.EquipmentCardIp}");
                    if (!string.IsNullOrEmpty(s.EquipmentGateway)) where.Add($"gateway {s.EquipmentGateway}");
                    ShareDetail.Text = where.Count > 0
                        ? $"Shared with the support team · {string.Join(" · ", where)}"
                        : "Shared with the support team.";
                    DotShare.Fill = (Brush)FindResource("StateWorking");
                }
                AddressButton.Content = "Change the static IP";
                // Changing the address and rechecking reachability only make sense once a device
                // address is known, so both buttons hide without one.
                AddressButton.Visibility = s.EquipmentIp != null ? Visibility.Visible : Visibility.Collapsed;
                CheckButton.Visibility = s.EquipmentIp == null ? Visibility.Collapsed : Visibility.Visible;
            }
            else if (s.AwaitingAddress)
            {
                SelectAdapter(s.EquipmentAdapter, "No address yet");
                ShareDetail.Text = "This network isn't handing out an address. Set a static IP to put this PC on it — no need to open Windows network settings.";
                DotShare.Fill = (Brush)FindResource("StateWaiting");
                AddressButton.Content = "Set a static IP";
                AddressButton.Visibility = Visibility.Visible;
                CheckButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                SelectAdapter(null, "Nothing shared yet");
                ShareDetail.Text = "Choose the card plugged into the network the support team needs. That can be the card giving you internet - on a single-port laptop it is the only one there is.";
                DotShare.Fill = (Brush)FindResource("StateOff");
                AddressButton.Visibility = Visibility.Collapsed;
                CheckButton.Visibility = Visibility.Collapsed;
            }

            // ---- support network ----
            SupportFact.Text = hasTunnel ? s.TailnetIp! : "Not connected";
            // The "StateStopped" brush colours the tunnel fact when no tunnel address is reported,
            // matching the red-state wording of the tooltip.
            SupportFact.Foreground = (Brush)FindResource(hasTunnel ? "TextPrimary" : "StateStopped");
            SupportFact.ToolTip = hasTunnel ? "Priterix can reach this computer at this address"
                : "The support team cannot reach this computer";

            // ---- remote control ----
            RenderRemote(s);

            // ---- console ----
            RenderConsole(s);

            // ---- chat ----
            RenderChat(s);

            // ---- footer ----
            StatusLine.Text = s.LastError == null
                ? Remaining(s.ExpiresAt) ?? "Connected - leave this window open for the job"
                : $"Reconnecting: {s.LastError}";
        }

        // ---- formatting ---------------------------------------------------
        private static string? Remaining(string? iso)
        {
            // The expiry is read as UTC when it carries no zone. An empty or unparseable value
            // returns null, which makes the caller fall back to its own footer text.
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var ends))
                return null;
            var left = ends - DateTime.UtcNow;
            // Once the expiry has passed, the text asks for a new code instead of showing a
            // negative countdown.
            if (left <= TimeSpan.Zero) return "This session has expired - ask for a new code";
            var local = ends.ToLocalTime();
            // Beyond 20 hours the day is added so a deadline on another day is not mistaken for
            // today. For example, 2h 35m left gives "Session ends 3:40 PM - 2h 35m left", and 40
            // minutes left gives "... - 40m left".
            var when = left > TimeSpan.FromHours(20) ? local.ToString("ddd d MMM, h:mm tt") : local.ToString("h:mm tt");
            var span = left.TotalHours >= 1 ? $"{(int)left.TotalHours}h {left.Minutes}m left" : $"{left.Minutes}m left";
            return $"Session ends {when} - {span}";
        }

        /// <summary>
        /// Blank or whitespace-only input becomes null, so callers only need to test for null.
        /// </summary>
        private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Returns "" with no adapter and " on Adapter" when the card is missing or has the same
        /// name. Otherwise it returns " on Adapter (Card)". The leading space lets callers append
        /// it straight after a sentence.
        /// </summary>
        private static string Describe(string? adapter, string? card)
        {
            adapter = Trim(adapter);
            card = Trim(card);
            if (adapter == null) return "";
            if (card != null && card != adapter) return $" on {adapter} ({card})";
            return $" on {adapter}";
        }

        private static string Ago(string? iso)
        {
            // Parsing follows the same rules as Remaining. An unreadable time reads "recently"
            // rather than an error.
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at))
                return "recently";
            var age = DateTime.UtcNow - at;
            // Whole units are truncated: 90 seconds gives "1 minutes ago", and 5h 50m gives "5
            // hours ago". A day or more gives a local date such as "3 Mar".
            if (age < TimeSpan.FromMinutes(1)) return "just now";
            if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes} minutes ago";
            if (age < TimeSpan.FromDays(1)) return $"{(int)age.TotalHours} hours ago";
            return at.ToLocalTime().ToString("d MMM");
        }

        // ---- chat ---------------------------------------------------------
        private ChatWindow? _chat;
        /// <summary>
        /// _chatOpen tracks whether the in-window pane is showing. _chatLoaded records that the
        /// pane's browser has navigated once, so reopening it does not navigate again.
        /// </summary>
        private bool _chatOpen;
        private bool _chatLoaded;

        private void RenderChat(AgentState s)
        {
            // Chat stays disabled until the service reports a chat URL. Unread count and last
            // sender drive the rest of the tile.
            ChatButton.IsEnabled = !string.IsNullOrWhiteSpace(s.ChatUrl);
            if (s.ChatUnread > 0)
            {
                ChatValue.Text = s.ChatUnread == 1 ? "1 new message" : $"{s.ChatUnread} new messages";
                DotChat.Fill = (Brush)FindResource("StateWaiting");
            }
            else
            {
                ChatValue.Text = "No new messages";
                DotChat.Fill = (Brush)FindResource("StateOff");
            }
            ChatDetail.Text = s.ChatLastSender == null ? "Messages from the support team appear here"
                : $"{s.ChatLastSender} - {Ago(s.ChatLastAt)}";
        }

        private async void ChatButton_Click(object sender, RoutedEventArgs e)
        {
            // The URL comes from the last render, so a click never waits on a status request.
            var url = _lastState?.ChatUrl;
            if (string.IsNullOrWhiteSpace(url)) return;
            // The pane could not load before: the chat window is already open.
            if (_chat != null) { _chat.Activate(); return; }
            // The click toggles the pane. Closing it, or reopening an already loaded pane, needs
            // no further work.
            SetChat(!_chatOpen);
            if (!_chatOpen || _chatLoaded) return;
            try
            {
                // A browser profile folder under the settings directory is created before the
                // environment, so chat sign-in data persists between runs.
                var profile = System.IO.Path.Combine(AgentSettings.Directory, "WebView2");
                Directory.CreateDirectory(profile);
                var env = await CoreWebView2Environment.CreateAsync(null, profile);
                await ChatView.EnsureCoreWebView2Async(env);
                ChatView.CoreWebView2.Navigate(url);
                _chatLoaded = true;
                ChatPaneTitle.Text = "Chat - " + (_lastState?.SiteName ?? "support team");
            }
            catch (Exception)
            {
                // Most common cause: the WebView2 Runtime is not installed.
                // Dismiss the pane and fall back to the separate chat window.
                SetChat(false);
                // The fallback window is kept in _chat so later clicks activate it. Its Closed
                // handler clears the field so the next click tries the pane again.
                _chat = new ChatWindow(url, _lastState?.SiteName ?? _lastState?.VisitTitle) { Owner = this };
                _chat.Closed += (_, _) => _chat = null;
                _chat.Show();
            }
        }

        private void ChatCloseButton_Click(object sender, RoutedEventArgs e) => SetChat(false);

        // Growing the window by the pane's own width keeps the left pane
        // the same width it already was, rather than halving it - which
        // would make the dashboard shift sideways every time
        // someone opens chat, for no reason.
        private void SetChat(bool open)
        {
            // Repeated calls with the same value return early, so the window width is never added
            // or taken twice.
            if (open == _chatOpen) return;
            _chatOpen = open;
            ChatPane.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            var paneWidth = ChatPane.Width;
            // On close, the width is only reduced when the result stays at or above MinWidth. For
            // example, a 900 wide window with a 360 wide pane grows to 1260 and shrinks back to
            // 900.
            if (open) Width += paneWidth;
            else if (Width - paneWidth >= MinWidth) Width -= paneWidth;
        }

        // ---- remote control -----------------------------------------------
        private ConsentWindow? _consent;
        /// <summary>
        /// Set once the engineer has answered the current request, so repeated renders in
        /// "team_asked" do not reopen the dialog. Any other state clears it for the next request.
        /// </summary>
        private bool _consentAnswered;

        private void RenderRemote(AgentState s)
        {
            // A missing Remote block is treated as a default RemoteControl, which falls to the
            // switch's default branch.
            var r = s.Remote ?? new RemoteControl();
            var who = string.IsNullOrWhiteSpace(r.Who) ? "The support team" : r.Who;
            // Only "watching" and "controlling" count as a live session that shows the banner and
            // the screen border.
            var active = r.State is "watching" or "controlling";
            if (r.State != "team_asked") _consentAnswered = false;

            LiveBanner.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            // The screen border and the Settings toggle govern the same thing,
            // so keeping them in agreement is why the toggle sits here and,
            // when switched off, removes a mark already on screen rather than
            // waiting for the next session to find out.
            if (active && AgentSettings.ReadFlag(AgentSettings.ShowBorder, true))
                ScreenBorder.Show(r.State == "controlling", who);
            else
                ScreenBorder.Dismiss();
            if (active)
            {
                var controlling = r.State == "controlling";
                LiveTitle.Text = who + (controlling ? " is controlling this computer." : " is watching this computer.");
                LiveDetail.Text = controlling
                    ? "They can see your screen and use your mouse and keyboard."
                    : "They can see your screen. They cannot use your mouse or keyboard.";
            }

            // Each state sets the tile text, dot colour and what RemoteButton_Click will send. The
            // button's label must match the action chosen there for the same state.
            switch (r.State)
            {
                case "engineer_asked":
                    RemoteValue.Text = "Waiting for the team";
                    RemoteDetail.Text = $"They have been notified - asked {Ago(r.Since)}";
                    DotRemote.Fill = (Brush)FindResource("StateWaiting");
                    RemoteButton.Content = "Cancel request";
                    RemoteButton.Visibility = Visibility.Visible;
                    break;
                case "team_asked":
                    RemoteValue.Text = $"{who} is asking to connect";
                    RemoteDetail.Text = "Nothing happens until you answer";
                    DotRemote.Fill = (Brush)FindResource("StateWaiting");
                    RemoteButton.Content = "Answer";
                    RemoteButton.Visibility = Visibility.Visible;
                    // Called on every render in this state. AskConsent's own guard makes only the
                    // first call open a dialog.
                    AskConsent(r);
                    break;
                case "watching":
                case "controlling":
                    RemoteValue.Text = who + (r.State == "controlling" ? " is in control" : " is watching");
                    RemoteDetail.Text = $"Started {Ago(r.Since)}";
                    DotRemote.Fill = (Brush)FindResource("StateWorking");
                    RemoteButton.Content = "End";
                    RemoteButton.Visibility = Visibility.Visible;
                    break;
                default:
                    RemoteValue.Text = "Nobody can connect";
                    RemoteDetail.Text = "Your screen is private until you allow it";
                    DotRemote.Fill = (Brush)FindResource("StateOff");
                    RemoteButton.Content = "Ask the team to take over";
                    RemoteButton.Visibility = Visibility.Visible;
                    // Reaching the default case while the consent dialog is open means the request
                    // was withdrawn remotely, so the dialog is closed without sending an answer.
                    CloseConsent();// It was asked, and then the request was dropped from the other end.
                    break;
            }
        }

        private async void AskConsent(RemoteControl r)
        {
            // Only one dialog at a time, and none after an answer until the state leaves
            // "team_asked".
            if (_consent != null || _consentAnswered) return;
            var who = string.IsNullOrWhiteSpace(r.Who) ? "The support team" : r.Who;
            // The dashboard is raised first so the modal dialog has a visible owner rather than
            // appearing over a hidden window.
            if (!IsVisible || WindowState == WindowState.Minimized) ShowDashboard();
            try
            {
                // The balloon is best effort. Any failure, including the tray never having been
                // created, is swallowed so the dialog still opens.
                _tray!.BalloonTipTitle = who + " wants to connect";
                _tray.BalloonTipText = "Symebex Connect is waiting for your answer.";
                _tray.ShowBalloonTip(6000);
            }
            catch (Exception) { }
            // The mode defaults to "control" when the request names none.
            var consent = new ConsentWindow(who, r.Mode ?? "control") { Owner = this };
            _consent = consent;
            // ShowDialog runs a nested message loop, so poll ticks and renders continue while it
            // is open. A render can call CloseConsent, which clears _consent before closing the
            // dialog.
            var result = consent.ShowDialog();
            // Closed from here because the request went away: nothing to answer.
            if (_consent != consent) return;
            var answer = consent.Answer;
            _consent = null;
            _consentAnswered = true;
            // Only an accepted dialog with a chosen answer allows. Cancelling, closing or an empty
            // answer sends "deny". The answer travels as the mode of the "allow" request.
            await SendRemoteAsync(result == true && answer != null ? "allow" : "deny", answer);
        }

        private void CloseConsent()
        {
            // _consent is cleared before Close so AskConsent, returning from ShowDialog, sees that
            // this close was not the engineer's answer.
            if (_consent == null) return;
            var consent = _consent;
            _consent = null;
            consent.Close();
        }

        private async void RemoteButton_Click(object sender, RoutedEventArgs e)
        {
            // With no report or no remote block the state counts as "off", which falls to "ask".
            switch (_lastState?.Remote?.State ?? "off")
            {
                case "engineer_asked":
                    await SendRemoteAsync("cancel");
                    break;
                case "team_asked":
                    // Clearing the answered flag lets the Answer button reopen a dialog that was
                    // dismissed earlier for the same request.
                    _consentAnswered = false;
                    AskConsent(_lastState!.Remote!);
                    break;
                case "watching":
                case "controlling":
                    await SendRemoteAsync("end");
                    break;
                default:
                    await SendRemoteAsync("ask");
                    break;
            }
        }

        // ---- shared console -----------------------------------------------
        private void RenderConsole(AgentState s)
        {
            // Three cases are handled: sharing shows the port and baud, no ports shows the cable
            // message, and otherwise one port is named or several are counted.
            if (s.ConsoleState == "sharing")
            {
                ConsoleValue.Text = $"{s.ConsolePort} at {s.ConsoleBaud} baud";
                ConsoleDetail.Text = "The support team has the console";
                DotConsole.Fill = (Brush)FindResource("StateWorking");
                ConsoleButton.Content = "Stop sharing";
            }
            else if (s.ConsolePorts.Count == 0)
            {
                ConsoleValue.Text = "No console cable";
                ConsoleDetail.Text = "Nothing to share until a serial adapter is plugged in";
                DotConsole.Fill = (Brush)FindResource("StateOff");
                ConsoleButton.Content = "Share console";
            }
            else
            {
                var first = s.ConsolePorts[0];
                // A single port shows its name and description. Two or more show a count, for
                // example "3 ports available", and the choice is left to the console dialog.
                ConsoleValue.Text = s.ConsolePorts.Count == 1 ? first.Name : $"{s.ConsolePorts.Count} ports available";
                ConsoleDetail.Text = s.ConsolePorts.Count == 1 ? first.Description : "Not shared";
                DotConsole.Fill = (Brush)FindResource("StateOff");
                ConsoleButton.Content = "Share console";
            }
            // The button stays enabled while sharing so it can stop, and otherwise only when at
            // least one port exists.
            ConsoleButton.IsEnabled = s.ConsoleState == "sharing" || s.ConsolePorts.Count > 0;
        }

        private async void ConsoleButton_Click(object sender, RoutedEventArgs e)
        {
            if (_lastState?.ConsoleState == "sharing")
            {
                await SendConsoleAsync("stop", null, 0);
                return;
            }
            // The dialog gets the reported port list, or an empty list when nothing has been
            // reported yet.
            var window = new ConsoleWindow(_lastState?.ConsolePorts ?? new List<SerialPortInfo>()) { Owner = this };
            // A cancelled dialog, or one with no port picked, sends nothing.
            if (window.ShowDialog() != true || window.PortName == null) return;
            await SendConsoleAsync("start", window.PortName, window.Baud);
        }

        private async Task SendConsoleAsync(string action, string? port, int baud)
        {
            _busy = true;
            // Disabled during the request so a second click cannot send another start or stop.
            ConsoleButton.IsEnabled = false;
            try
            {
                // Baud is 0 for "stop", where no port is named.
                var response = await PipeClient.SendAsync(new PipeRequest { Command = "console", Action = action, PortName = port, Baud = baud });
                if (response.Ok && response.State is not null) { Render(response.State); return; }
                if (!response.Ok) MessageBox.Show(this, response.Message ?? "That did not work.", "Symebex Connect");
            }
            finally { _busy = false; if (_lastState != null) RenderConsole(_lastState); }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
            => new SettingsWindow(_lastState?.InternetAdapter) { Owner = this }.ShowDialog();

        private async void RemoteEnd_Click(object sender, RoutedEventArgs e) => await SendRemoteAsync("end");

        /// <summary>
        /// The optional mode carries the consent answer for "allow" and is null for every other
        /// action.
        /// </summary>
        private async Task SendRemoteAsync(string action, string? mode = null)
        {
            _busy = true;
            try
            {
                var response = await PipeClient.SendAsync(new PipeRequest { Command = "remote", Action = action, Mode = mode });
                if (response.Ok && response.State is not null) { Render(response.State); return; }
                // A successful reply without state shows nothing and leaves the next poll to
                // refresh.
                if (!response.Ok) MessageBox.Show(this, response.Message ?? "That did not work.", "Symebex Connect");
            }
            finally { _busy = false; }
        }

        // ---- actions ------------------------------------------------------
        /// Leaves the end-of-session panel and puts the code page back up
        /// for a fresh one instead.
        private void EnterNewCode_Click(object sender, RoutedEventArgs e)
        {
            // Rendering the stored state again, now with _endedDismissed set, swaps the
            // end-of-session panel for the code entry page without asking the service.
            _endedDismissed = true;
            if (_lastState != null) Render(_lastState);
            CodeBox.Focus();
        }

        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            var code = CodeBox.Text.Trim();
            // A blank code, after trimming, does nothing.
            if (code.Length == 0) return;
            _busy = true;
            // The button is disabled and relabelled for the duration, and the finally block always
            // restores it, even on an exception.
            StartButton.IsEnabled = false;
            StartButton.Content = "Connecting...";
            CodeError.Visibility = Visibility.Collapsed;
            try
            {
                var response = await PipeClient.SendAsync(new PipeRequest { Command = "start", Code = code });
                // Errors appear inline under the code box rather than in a message box, and the
                // entered code is kept for correcting.
                if (!response.Ok || response.State is null)
                {
                    CodeError.Text = response.Message ?? "Could not start the session.";
                    CodeError.Visibility = Visibility.Visible;
                    return;
                }
                Render(response.State);
            }
            finally
            {
                StartButton.IsEnabled = true;
                StartButton.Content = "Start session";
                _busy = false;
            }
        }

        private async void AddressButton_Click(object sender, RoutedEventArgs e)
        {
            // Picked in the Shared network list: that card (read now, a refresh may refill the list).
            var chosen = sender == AdapterBox ? (AdapterBox.SelectedItem as ComboBoxItem)?.Tag as EquipmentAdapter : null;
            // The list is fetched fresh from the service for this dialog and is not stored in
            // _adapters.
            var adapters = (await PipeClient.SendAsync(new PipeRequest { Command = "adapters" })).Adapters;
            // The adapter comes from the picked card, then the first adapter waiting for an
            // address, then the first adapter of any kind. A null or empty reply leaves no target.
            var target = chosen ?? adapters?.FirstOrDefault(a => a.NeedsAddress) ?? adapters?.FirstOrDefault();
            if (target == null)
            {
                MessageBox.Show(this, "No connection is waiting for an address.", "Symebex Connect");
                return;
            }
            var w = new AddressWindow(target.Name) { Owner = this };
            // Nothing is sent unless the dialog is accepted.
            if (w.ShowDialog() != true) return;

            _busy = true;
            try
            {
                // The adapter is identified by its interface index. The name only labels the
                // dialog.
                var response = await PipeClient.SendAsync(new PipeRequest
                {
                    Command = "setaddress",
                    InterfaceIndex = target.Index,
                    OurIp = w.OurIp, Prefix = w.Prefix, DeviceIp = w.DeviceIp
                });
                if (!response.Ok || response.State is null)
                {
                    MessageBox.Show(this, response.Message ?? "Could not set the address.", "Symebex Connect");
                    return;
                }
                Render(response.State);
            }
            finally { _busy = false; }
        }

        /// The combo box fires SelectionChanged when the dashboard repopulates
        /// itself, and without this flag every refresh would act as if a card
        /// had just been picked.
        private bool _fillingAdapters;

        private void SelectAdapter(string? adapterName, string fallbackText)
        {
            // The flag is raised before Clear and lowered in finally, so every selection change
            // fired during the rebuild is ignored by AdapterBox_Changed.
            _fillingAdapters = true;
            try
            {
                AdapterBox.Items.Clear();
                var selected = false;
                foreach (var adapter in _adapters)
                {
                    var detail = adapter.Description;
                    var label = adapter.Name + (string.IsNullOrWhiteSpace(detail) ? "" : $"  -  {detail}");
                    // No address is shown as such rather than being omitted, which
                    // would leave the engineer unable to tell "static, nothing took"
                    // apart from a card that has simply never been given one.
                    var addr = adapter.NeedsAddress || string.IsNullOrEmpty(adapter.Address)
                        ? "no IP" : $"{adapter.Address}/{adapter.PrefixLength}";
                    label += $"   ·   {addr}";
                    if (!string.IsNullOrWhiteSpace(adapter.Gateway)) label += $"  ·  gw {adapter.Gateway}";
                    label += "  ·  link up";
                    if (adapter.IsInternet)
                        label += _lastState?.SharingInternet ?? false
                            ? "   (also your internet - network shared)"
                            : "   (also your internet)";
                    AdapterBox.Items.Add(new ComboBoxItem { Content = label, Tag = adapter });
                    // Matching is by exact name. If two cards share a name, the later one ends up
                    // selected.
                    if (adapter.Name == adapterName) { AdapterBox.SelectedIndex = AdapterBox.Items.Count - 1; selected = true; }
                }
                // The placeholder's Tag is null, so selecting it never matches the
                // EquipmentAdapter pattern in AdapterBox_Changed.
                if (!selected)
                {
                    // Keep a placeholder at the top that the engineer cannot
                    // confuse with a real option, rather than leaving the combo
                    // showing the first card's name for something that is not yet
                    // decided.
                    AdapterBox.Items.Insert(0, new ComboBoxItem { Content = fallbackText, Tag = null });
                    AdapterBox.SelectedIndex = 0;
                }
            }
            finally { _fillingAdapters = false; }
        }

        private async void AdapterBox_Opened(object sender, EventArgs e)
        {
            // The list is refreshed before rebuilding, so the drop-down shows current cards rather
            // than the first list ever fetched.
            await RefreshAdaptersAsync();
            var name = _lastState?.EquipmentAdapter;
            SelectAdapter(name, _lastState?.Sharing is { Count: > 0 } sharing ? string.Join(", ", sharing) : "Nothing shared yet");
            // The open state is set again after the rebuild so the list is showing to pick from.
            AdapterBox.IsDropDownOpen = true;
        }

        private async Task RefreshAdaptersAsync()
        {
            try
            {
                var r = await PipeClient.SendAsync(new PipeRequest { Command = "adapters" });
                // Only a reply with a list replaces the current one. A reply without a list and
                // any exception both keep what is already loaded.
                if (r.Adapters is { } list) _adapters = list;
            }
            catch (Exception) { /* keep the list we already have */ }
        }

        private bool _adaptersAsked;
        private bool _endedDismissed;

        /// <summary>
        /// Rebuilds and selections without a card are filtered out. The internet card toggles
        /// sharing, and any other card opens the address dialog for that card.
        /// </summary>
        private async void AdapterBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_fillingAdapters) return;
            if (AdapterBox.SelectedItem is not ComboBoxItem { Tag: EquipmentAdapter chosen }) return;

            if (chosen.IsInternet)
                await ToggleShareInternetAsync(chosen);
            else
                AddressButton_Click(sender, new RoutedEventArgs());
        }

        private async Task ToggleShareInternetAsync(EquipmentAdapter chosen)
        {
            // The request sends the opposite of the last reported state. The wording of the prompt
            // follows the same value, so the question matches the action taken.
            var currentlyOn = _lastState?.SharingInternet ?? false;
            var message = currentlyOn
                ? $"Stop sharing the network on {chosen.Name}?\n\nThe team will no longer be able to reach devices on this network."
                : $"Share the network on {chosen.Name} so the team can reach its devices?\n\n"
                  + "This makes the devices on this network reachable to the team. It does NOT give them your internet, and your own internet keeps working.";
            if (MessageBox.Show(this, message, "Symebex Connect", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                // Put the list back to what the agent actually said, rather
                // than leaving it showing a choice nothing has been made of.
                var name = _lastState?.EquipmentAdapter;
                // On "No" the combo is rebuilt from the last report, so it stops showing a card
                // that was never acted on.
                SelectAdapter(name, _lastState?.Sharing is { Count: > 0 } s ? string.Join(", ", s) : "Nothing shared yet");
                return;
            }
            _busy = true;
            try
            {
                var response = await PipeClient.SendAsync(new PipeRequest { Command = "shareinternet", Flag = !currentlyOn });
                if (!response.Ok || response.State is null)
                {
                    MessageBox.Show(this, response.Message ?? "Could not change that.", "Symebex Connect");
                    return;
                }
                Render(response.State);
            }
            finally { _busy = false; }
        }

        private async void CheckButton_Click(object sender, RoutedEventArgs e)
        {
            // This handler checks _busy itself, so a click during any other action is ignored
            // rather than queued.
            if (_busy) return;
            _busy = true;
            try
            {
                var response = await PipeClient.SendAsync(new PipeRequest { Command = "check" });
                // State is rendered even when the reply is not Ok, so a failed reachability check
                // still updates the share tile before the message appears.
                if (response.State is not null) Render(response.State);
                if (!response.Ok) MessageBox.Show(this, response.Message ?? "That did not work.", "Symebex Connect");
            }
            catch (Exception) { }
            finally { _busy = false; }
        }

        /// Asks the service to hang up. The service owns the tunnel and the
        /// teardown cleans up whatever was changed.
        private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation comes first. Declining sends nothing and leaves the session running.
            var confirm = MessageBox.Show(this,
                "End this session? Anything changed on this computer will be put back.",
                "Symebex Connect", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            _busy = true;
            try
            {
                var response = await PipeClient.SendAsync(new PipeRequest { Command = "stop" });
                if (!response.Ok)
                {
                    MessageBox.Show(this, response.Message ?? "Could not end the session.", "Symebex Connect");
                    return;
                }
                if (response.State is not null) Render(response.State);
                // The code box is cleared only after the service accepts the stop, so a failed
                // stop keeps the code in place.
                CodeBox.Text = "";
            }
            finally { _busy = false; }
        }
    }
}
