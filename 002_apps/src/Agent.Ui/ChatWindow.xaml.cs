using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Agent.Core;
using Microsoft.Web.WebView2.Core;

namespace Agent.Ui;

/// <summary>
/// The chat pane: the Symebex chat page inside the window, with the user's own
/// browser as fallback.
///
/// WebView2 needs the WebView2 Runtime, which ships with current Windows 11, but
/// not every machine this runs on will have it. When it is missing the window still
/// opens the page in the user's own browser rather than leaving them with nothing.
/// </summary>
public partial class ChatWindow : Window
{
    private readonly string _url;

    public ChatWindow(string url, string siteName)
    {
        InitializeComponent();
        _url = url;

        if (!string.IsNullOrWhiteSpace(siteName))
        {
            Heading.Text = "Chat - " + siteName;
        }

        // WebView2 setup waits for Loaded. StartAsync catches its own failures, so none escape
        // this async handler.
        Loaded += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            // Browser profile data is kept under the agent's directory, which is created first.
            var data = Path.Combine(AgentSettings.Directory, "WebView2");
            Directory.CreateDirectory(data);

            // A null browser folder means the installed WebView2 Runtime. When it is absent, this
            // throws into the fallback below.
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await View.EnsureCoreWebView2Async(env);
            View.CoreWebView2.Navigate(_url);
        }
        catch (Exception e)
        {
            // Most often WebView2 is not installed. Rather than show an empty
            // window, hand the page to the user's browser and say what happened.
            View.Visibility = Visibility.Collapsed;
            Fallback.Visibility = Visibility.Visible;
            Fallback.Text = "Chat could not open in this window (" + e.Message + "). Opening it in your browser instead.";
            OpenInBrowser();
        }
    }

    private void OpenInBrowser()
    {
        try
        {
            // UseShellExecute lets a URL open in the default browser instead of being started as
            // an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_url)
            {
                UseShellExecute = true,
            });
        }
        catch { /* nothing more to be done if the browser cannot be opened either */ }
    }
}
