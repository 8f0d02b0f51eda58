using System.Net;
using System.Windows;

namespace Agent.Ui;

/// <summary>
/// Asks for the static address this PC takes on a connection that hands out none, and,
/// if the engineer knows it, the device's address so the agent can check it answers.
/// </summary>
public partial class AddressWindow : Window
{
    public string OurIp { get; private set; } = "";
    public int Prefix { get; private set; } = 24;
    /// <summary>Null when the engineer left it empty.</summary>
    public string? DeviceIp { get; private set; }

    public AddressWindow(string adapterName)
    {
        InitializeComponent();
        Heading.Text = "Set a static IP on " + adapterName;
        Loaded += (_, _) => OurIpBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var ours = OurIpBox.Text.Trim();
        var device = DeviceIpBox.Text.Trim();

        if (ours.Length == 0) { Say("Enter this PC's address, for example 192.168.1.50.", OurIpBox); return; }
        if (ParseIpv4(ours) is not { } ourAddress) { Say($"{ours} is not an IPv4 address, such as 192.168.1.50.", OurIpBox); return; }
        if (!int.TryParse(PrefixBox.Text.Trim(), out var prefix) || prefix < 1 || prefix > 32)
        {
            Say("The prefix length is a number from 1 to 32. Most networks use 24.", PrefixBox);
            return;
        }
        IPAddress? deviceAddress = null;
        if (device.Length > 0)
        {
            deviceAddress = ParseIpv4(device);
            if (deviceAddress is null) { Say($"{device} is not an IPv4 address. Leave it empty if you do not know it.", DeviceIpBox); return; }
        }

        OurIp = ourAddress.ToString();
        Prefix = prefix;
        DeviceIp = deviceAddress?.ToString();
        DialogResult = true;
    }

    private void Say(string message, System.Windows.Controls.TextBox box)
    {
        Error.Text = message;
        Error.Visibility = Visibility.Visible;
        box.Focus();
        box.SelectAll();
    }

    /// <summary>
    /// Only the dotted four-part form, read as decimal. IPAddress.TryParse alone also takes
    /// "10" as 0.0.0.10 and "010.1.1.1" as octal.
    /// </summary>
    private static IPAddress? ParseIpv4(string text)
    {
        var parts = text.Split('.');
        if (parts.Length != 4) return null;
        var bytes = new byte[4];
        for (var i = 0; i < 4; i++)
            if (parts[i].Length is 0 or > 3 || !parts[i].All(char.IsAsciiDigit) || !byte.TryParse(parts[i], out bytes[i]))
                return null;
        return new IPAddress(bytes);
    }
}
