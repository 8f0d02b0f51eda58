/*
 * Lets the engineer pick a serial port and speed from the given port list. Each list entry's Tag
 * holds the bare port name, and Share checks both choices before setting PortName and Baud and
 * closing with DialogResult true; otherwise those properties keep their defaults.
 */
using System.Windows;
using System.Windows.Controls;
using Agent.Core;

namespace Agent.Ui;

/// <summary>
/// Picks the serial port and speed to share with the support team.
/// </summary>
public partial class ConsoleWindow : Window
{
    private static readonly int[] Rates = [1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200];

    public string? PortName { get; private set; }
    public int Baud { get; private set; } = 9600;

    public ConsoleWindow(List<SerialPortInfo> ports)
    {
        InitializeComponent();

        foreach (var port in ports)
        {
            // The label may carry the description, but Tag keeps only the name, so PortName never
            // includes the description.
            var label = string.IsNullOrWhiteSpace(port.Description) ? port.Name : $"{port.Name}  -  {port.Description}";
            PortBox.Items.Add(new ComboBoxItem { Content = label, Tag = port.Name });
        }
        if (PortBox.Items.Count > 0) PortBox.SelectedIndex = 0;
        else
        {
            Error.Text = "No serial port found. Plug in the console cable and try again.";
            Error.Visibility = Visibility.Visible;
            // With no ports, Share is disabled, so the dialog can only be cancelled.
            ShareButton.IsEnabled = false;
        }

        foreach (var rate in Rates) BaudBox.Items.Add(rate.ToString());
        BaudBox.Text = "9600";
    }

    private void Share_Click(object sender, RoutedEventArgs e)
    {
        if (PortBox.SelectedItem is not ComboBoxItem { Tag: string name })
        {
            Say("Choose the port the console cable is on.");
            return;
        }
        // The speed is read from the box's text, not a list item, so any positive whole number
        // passes, including one not in Rates.
        if (!int.TryParse(BaudBox.Text.Trim(), out var baud) || baud <= 0)
        {
            Say("The speed is a number, such as 9600 or 115200.");
            return;
        }

        PortName = name;
        Baud = baud;
        DialogResult = true;
    }

    private void Say(string message)
    {
        Error.Text = message;
        Error.Visibility = Visibility.Visible;
    }
}
