using System.Windows;

namespace Agent.Ui;

/// <summary>
/// Asks the user before anyone may see or control this computer. Nothing is
/// allowed until the user has actually said yes.
/// </summary>
public partial class ConsentWindow : Window
{
    private readonly string _askedFor;

    /// <summary>
    /// What the user agreed to. Null when they refused, which is the default,
    /// so an offer that leads nowhere never makes the computer reachable.
    /// </summary>
    public string? Answer { get; private set; }

    public ConsentWindow(string who, string askedFor)
    {
        InitializeComponent();

        // Any value other than exactly "watch", including differently cased text, is handled as
        // "control".
        _askedFor = askedFor == "watch" ? "watch" : "control";

        Heading.Text = who + " wants to " + (askedFor == "watch" ? "see this computer" : "control this computer");
        Explain.Text = askedFor == "watch"
            ? who + " will be able to see your screen. They will not be able to use your " +
              "mouse or keyboard. You can end it at any time."
            : who + " will be able to see your screen and use your mouse and keyboard until you " +
              "stop it. You can end it at any time.";

        // For a watch request, Allow already grants only watching, so the separate watch button is
        // hidden.
        if (_askedFor == "watch")
        {
            WatchButton.Visibility = Visibility.Collapsed;
            AllowButton.Content = "Let them watch";
        }
    }

    private void Allow_Click(object sender, RoutedEventArgs e)
    {
        // Only what was asked for is accepted.
        Answer = _askedFor;
        // Setting DialogResult closes a window shown with ShowDialog.
        DialogResult = true;
    }

    private void Watch_Click(object sender, RoutedEventArgs e)
    {
        // Lets the user grant less than a control request asked for.
        Answer = "watch";
        DialogResult = true;
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        Answer = null;
        DialogResult = false;
    }
}
