using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Agent.Ui;

/// <summary>
/// The orange border (red while someone is CONTROLLING) that says the technician can see this
/// screen. It is a click-through frame around the whole virtual desktop.
/// </summary>
public partial class ScreenBorder : Window
{
    /// <summary>
    /// These extended styles let clicks pass through the frame, keep it from taking focus and keep
    /// it off the taskbar and Alt+Tab.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    private static ScreenBorder? _open;
    private static string _saying = "";
    private readonly DispatcherTimer _quieten = new() { Interval = TimeSpan.FromSeconds(9) };

    private ScreenBorder()
    {
        InitializeComponent();
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        // Only the pill hides after 9 seconds; the frame stays up until Dismiss.
        _quieten.Tick += (_, _) => { _quieten.Stop(); Pill.Visibility = Visibility.Collapsed; };

        // The handle exists from SourceInitialized, so the styles are in place before the window
        // is first shown.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GWL_EXSTYLE,
                GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };
    }

    public static void Show(bool controlling, string who)
    {
        try
        {
            if (_open == null)
                _open = new ScreenBorder();

            var colour = new SolidColorBrush(controlling
                ? System.Windows.Media.Color.FromRgb(211, 47, 47)
                : System.Windows.Media.Color.FromRgb(199, 119, 0));
            // A frozen brush is read-only and can be shared by the frame and the pill.
            colour.Freeze();
            _open.Frame.BorderBrush = colour;
            _open.Pill.Background = colour;

            // The pill names who and at what they are looking, so it speaks when that changes
            // and stays out of the way the rest of the time.
            var saying = (string.IsNullOrWhiteSpace(who) ? "Priterix support" : who)
                + (controlling ? " is controlling this computer" : " can see this screen");
            // The pill shows only when the wording changes, and the 9-second countdown restarts
            // from that moment.
            if (saying != _saying)
            {
                _saying = saying;
                _open.Label.Text = saying;
                _open.Pill.Visibility = Visibility.Visible;
                _open._quieten.Stop();
                _open._quieten.Start();
            }

            if (!_open.IsVisible)
                _open.Show();
            // Switching Topmost off and on again puts the frame back above topmost windows opened
            // since it was last shown.
            _open.Topmost = false;
            _open.Topmost = true;
        }
        catch (Exception) { /* cosmetic: a paint problem never stops a session */ }
    }

    public static void Dismiss()
    {
        try
        {
            if (_open == null) return;
            _open._quieten.Stop();
            _open.Close();
            _open = null;
            // Cleared so the next Show treats its wording as new and shows the pill again.
            _saying = "";
        }
        catch (Exception) { /* cosmetic */ }
    }
}
