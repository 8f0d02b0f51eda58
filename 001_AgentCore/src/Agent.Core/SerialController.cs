using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Agent.Core;

/// <summary>
/// Shares a serial port (the equipment's console cable) with the support team as a raw TCP
/// port on this computer's tailnet address.
///
/// The COM port is opened first, so a missing adapter or a port another program holds is
/// reported before anything is published. One client at a time: a second connection is
/// closed while one is attached. Nothing listens on the public network.
/// </summary>
public sealed class SerialController
{
    public const int Port = 5901;

    private readonly Action<string> _log;
    private Share? _share;

    public SerialController(Action<string> log)
    {
        _log = log ?? (_ => { });
    }

    public bool Sharing => _share is not null;
    public string? PortName => _share?.Serial.PortName;
    public int Baud => _share?.Serial.BaudRate ?? 0;

    /// <summary>
    /// The serial ports on this computer. On Windows each carries the device name the
    /// registry lists it under (e.g. "VCP0" for a USB adapter).
    /// </summary>
    public static List<SerialPortInfo> Available()
    {
        var devices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
                foreach (var device in key?.GetValueNames() ?? [])
                    if (key!.GetValue(device) is string com)
                        devices[com] = device.Replace(@"\Device\", "");
            }
            catch (Exception) { }
        }

        string[] names;
        try { names = SerialPort.GetPortNames(); }
        catch (Exception) { names = []; }

        return names.Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(n => new SerialPortInfo
            {
                Name = n,
                Description = devices.TryGetValue(n, out var d) ? d : "Serial port",
            })
            .ToList();
    }

    /// <summary>
    /// Opens the port and serves it on tailnet-address:5901. One port at a time: while one is
    /// shared, another start is refused.
    /// </summary>
    public async Task StartAsync(string portName, int baud, CancellationToken ct)
    {
        if (_share is not null)
            throw new AgentException($"{_share.Serial.PortName} is already shared - stop it first.");

        var serial = new SerialPort(portName);
        try
        {
            serial.BaudRate = baud;
            serial.Open();
        }
        catch (Exception ex)
        {
            serial.Dispose();
            // Windows answers "access denied" for a port another program holds.
            var why = ex is UnauthorizedAccessException && OperatingSystem.IsWindows()
                ? "another program is using it." : ex.Message;
            throw new AgentException($"{portName} could not be opened: {why}");
        }

        TcpListener listener;
        try
        {
            var ip = (await new TailscaleController().AddressesAsync(ct)).FirstOrDefault()
                     ?? throw new AgentException(
                         "The support network has no address for this computer yet, so the console cannot be shared.");
            listener = new TcpListener(IPAddress.Parse(ip), Port);
            listener.Start();
        }
        catch (Exception ex)
        {
            serial.Dispose();
            if (ex is AgentException or OperationCanceledException) throw;
            throw new AgentException($"The console could not be offered on port {Port}: {ex.Message}");
        }

        var share = new Share(serial, listener);
        _share = share;
        share.Serving = Task.WhenAll(AcceptAsync(share), ReadPortAsync(share));
        _log($"console: sharing {portName} at {baud} baud on {listener.LocalEndpoint}");
    }

    /// <summary>Closes the TCP port and the client, and frees the COM port. Safe to call
    /// when not sharing.</summary>
    public async Task StopAsync()
    {
        var share = Interlocked.Exchange(ref _share, null);
        if (share is null) return;
        share.Close();
        try { await share.Serving!; } catch { /* closing */ }
        _log($"console: stopped sharing {share.Serial.PortName}");
    }

    // ---- internals

    private sealed class Share(SerialPort serial, TcpListener listener)
    {
        public SerialPort Serial { get; } = serial;
        public TcpListener Listener { get; } = listener;
        public CancellationTokenSource Stop { get; } = new();
        public volatile TcpClient? Client;
        public Task? Serving;

        public void Close()
        {
            Stop.Cancel();
            Listener.Stop();
            Client?.Dispose();
            try { Serial.Dispose(); } catch (Exception) { }   // an unplugged adapter can throw here
        }
    }

    private async Task AcceptAsync(Share share)
    {
        var ct = share.Stop.Token;
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await share.Listener.AcceptTcpClientAsync(ct); }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }

            var from = client.Client.RemoteEndPoint?.ToString() ?? "?";
            if (share.Client is not null)
            {
                _log($"console: refused {from} - someone is already attached");
                client.Dispose();
                continue;
            }

            share.Client = client;
            _log($"console: {from} attached");
            _ = WritePortAsync(share, client, from);
        }
    }

    /// <summary>Client to COM port, until the client leaves.</summary>
    private async Task WritePortAsync(Share share, TcpClient client, string from)
    {
        var buffer = new byte[4096];
        try
        {
            var input = client.GetStream();
            int n;
            while ((n = await input.ReadAsync(buffer, share.Stop.Token)) > 0)
                await share.Serial.BaseStream.WriteAsync(buffer.AsMemory(0, n), share.Stop.Token);
        }
        catch (Exception) { /* client gone, or stopping */ }
        finally
        {
            if (share.Client == client) share.Client = null;
            client.Dispose();
            if (!share.Stop.IsCancellationRequested) _log($"console: {from} detached");
        }
    }

    /// <summary>
    /// COM port to the attached client, for the whole share, so only one read is ever
    /// pending on the port. Output with nobody attached is dropped.
    /// </summary>
    private async Task ReadPortAsync(Share share)
    {
        var buffer = new byte[4096];
        try
        {
            while (!share.Stop.IsCancellationRequested)
            {
                var n = await share.Serial.BaseStream.ReadAsync(buffer, share.Stop.Token);
                if (n == 0) break;
                var client = share.Client;
                if (client is null) continue;
                try { await client.GetStream().WriteAsync(buffer.AsMemory(0, n), share.Stop.Token); }
                catch (Exception) when (!share.Stop.IsCancellationRequested) { client.Dispose(); }
            }
        }
        catch (Exception) when (share.Stop.IsCancellationRequested) { return; }
        catch (Exception ex) { _log($"console: {share.Serial.PortName} stopped answering: {ex.Message}"); }

        // The port went away (an adapter pulled out): stop sharing rather than offer a
        // console nothing answers.
        if (Interlocked.CompareExchange(ref _share, null, share) == share)
        {
            share.Close();
            _log($"console: stopped sharing {share.Serial.PortName}");
        }
    }
}
