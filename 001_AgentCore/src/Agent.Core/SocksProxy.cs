using System.Net;
using System.Net.Sockets;

namespace Agent.Core;

/// <summary>
/// The site's network proxy: a SOCKS5 server on this computer's tailnet address that lets
/// the support team reach the equipment networks this session shares.
///
/// No authentication (only tailnet peers can reach the address) and CONNECT only. A
/// destination must be an IPv4 address, or a name that resolves to one, inside the shared
/// networks; everything else is refused before any packet is sent. Nothing listens on the
/// public network.
/// </summary>
public sealed class SocksProxy
{
    public const int Port = 1080;

    private static readonly TimeSpan Handshake = TimeSpan.FromSeconds(20);

    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly HashSet<TcpClient> _open = [];
    /// <summary>
    /// Replaced as a whole by SetAllowed and never changed afterwards, so a lookup sees either the
    /// old list or the new one.
    /// </summary>
    private volatile List<(string Cidr, int Bits)> _allowed = [];
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;
    private Task? _accepting;

    public SocksProxy(Action<string> log)
    {
        _log = log ?? (_ => { });
    }

    public bool Running => _listener is not null;
    public string? Host { get; private set; }

    /// <summary>
    /// The networks (CIDR) the proxy may reach. Applies to new connections; relays already
    /// open are left alone.
    /// </summary>
    public void SetAllowed(IEnumerable<string> cidrs)
    {
        var allowed = new List<(string, int)>();
        foreach (var cidr in cidrs)
        {
            // Kept in NetworkInspector's own CIDR form, so a destination matches by the same rule.
            var parts = cidr.Trim().Split('/');
            try
            {
                if (parts.Length == 2 && int.TryParse(parts[1], out var bits))
                {
                    allowed.Add((NetworkInspector.ToCidr(parts[0], bits), bits));
                    continue;
                }
            }
            catch (AgentException) { }
            _log($"socks: ignored {cidr} - not an IPv4 network");
        }
        // Entries that fail to parse are dropped; an empty list means every destination is
        // refused.
        _allowed = allowed;
    }

    /// <summary>Listens on host:1080. Already running on that host: nothing to do.</summary>
    public async Task StartAsync(string host)
    {
        if (Running && Host == host) return;
        // A different host means stopping first; the old relays are closed.
        if (Running) await StopAsync();

        if (!IPAddress.TryParse(host, out var address))
            throw new AgentException($"The site proxy cannot listen on {host}: not an address.");

        var listener = new TcpListener(address, Port);
        try { listener.Start(); }
        catch (SocketException ex)
        {
            throw new AgentException($"The site proxy could not listen on {host}:{Port}: {ex.Message}");
        }

        _stop = new CancellationTokenSource();
        _listener = listener;
        Host = host;
        _accepting = AcceptAsync(listener, _stop.Token);
        _log($"socks: listening on {host}:{Port}");
    }

    /// <summary>Closes the listener and every open relay. Safe to call when not running.</summary>
    public async Task StopAsync()
    {
        TcpListener? listener;
        lock (_gate)
        {
            listener = _listener;
            if (listener is null) return;
            _listener = null;
            foreach (var c in _open) c.Dispose();
            _open.Clear();
        }
        Host = null;
        // Cancelling and then stopping the listener wakes the pending accept so AcceptAsync
        // returns.
        _stop?.Cancel();
        listener.Stop();
        if (_accepting is not null)
        {
            try { await _accepting; } catch { /* closing */ }
        }
        _stop?.Dispose();
        _stop = null;
        _accepting = null;
        _log("socks: stopped");
    }

    // ---- internals

    private async Task AcceptAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) when (ct.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }   // a client that reset before accept

            _ = ServeAsync(client, ct);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        TcpClient? target = null;
        if (!Track(client)) return;
        try
        {
            var from = client.Client.RemoteEndPoint?.ToString() ?? "?";
            var stream = client.GetStream();

            // The timeout covers only the greeting, request and connect; the relay runs with just
            // the stop token.
            using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                handshake.CancelAfter(Handshake);
                target = await NegotiateAsync(stream, from, handshake.Token);
            }
            if (target is null || !Track(target)) return;

            await RelayAsync(client, target, ct);
        }
        catch (Exception) { /* the client went away or we are stopping */ }
        finally
        {
            Untrack(client);
            if (target is not null) Untrack(target);
        }
    }

    /// <summary>
    /// Runs the SOCKS5 greeting and request, and returns the connection to the destination
    /// once the success reply is sent; null if the request was refused or failed.
    /// </summary>
    private async Task<TcpClient?> NegotiateAsync(NetworkStream stream, string from, CancellationToken ct)
    {
        // Greeting: VER NMETHODS METHODS...
        var head = new byte[2];
        await stream.ReadExactlyAsync(head, ct);
        if (head[0] != 5) return null;
        var methods = new byte[head[1]];
        await stream.ReadExactlyAsync(methods, ct);
        // Only method 0, no authentication, is offered; 0xFF tells the client none of its methods
        // is acceptable.
        if (!methods.Contains((byte)0))
        {
            await stream.WriteAsync(new byte[] { 5, 0xFF }, ct);
            return null;
        }
        await stream.WriteAsync(new byte[] { 5, 0 }, ct);

        // Request: VER CMD RSV ATYP DST.ADDR DST.PORT
        var req = new byte[4];
        await stream.ReadExactlyAsync(req, ct);
        if (req[0] != 5) return null;

        string dest;
        IPAddress? ip = null;
        switch (req[3])
        {
            case 1:
                var v4 = new byte[4];
                await stream.ReadExactlyAsync(v4, ct);
                ip = new IPAddress(v4);
                dest = ip.ToString();
                break;
            case 3:
                var len = new byte[1];
                await stream.ReadExactlyAsync(len, ct);
                var name = new byte[len[0]];
                await stream.ReadExactlyAsync(name, ct);
                dest = System.Text.Encoding.ASCII.GetString(name);
                break;
            case 4:
                // The IPv6 address is read and discarded so the port can be read; ip stays null
                // and the request is refused.
                await stream.ReadExactlyAsync(new byte[16], ct);
                dest = "an IPv6 address";
                break;
            default:
                await ReplyAsync(stream, 8, null, ct);
                return null;
        }
        var portBytes = new byte[2];
        await stream.ReadExactlyAsync(portBytes, ct);
        // The port is big-endian: bytes 0x01 0xBB give 443.
        var port = (portBytes[0] << 8) | portBytes[1];

        // Checked only after the address and port are read, so the whole request is consumed
        // before the reply.
        if (req[1] != 1)
        {
            await ReplyAsync(stream, 7, null, ct);
            return null;
        }

        // A name is resolved here and must land inside a shared network like an address.
        if (req[3] == 3)
        {
            try
            {
                var found = await Dns.GetHostAddressesAsync(dest, AddressFamily.InterNetwork, ct);
                // Among the resolved addresses an allowed one is preferred; if none is allowed the
                // first is kept only so the check below refuses it, and an empty result leaves ip
                // null, which is refused too.
                ip = found.FirstOrDefault(IsAllowed) ?? found.FirstOrDefault();
            }
            catch (SocketException)
            {
                _log($"socks: {from} asked for {dest}, which does not resolve");
                await ReplyAsync(stream, 4, null, ct);
                return null;
            }
        }

        if (ip is null || !IsAllowed(ip))
        {
            _log($"socks: refused {from} -> {dest}:{port} - outside the shared networks");
            await ReplyAsync(stream, 2, null, ct);
            return null;
        }

        var target = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            await target.ConnectAsync(ip, port, ct);
        }
        catch (Exception ex)
        {
            target.Dispose();
            var code = ex is SocketException se ? se.SocketErrorCode switch
            {
                SocketError.NetworkUnreachable => (byte)3,
                SocketError.HostUnreachable or SocketError.TimedOut => (byte)4,
                SocketError.ConnectionRefused => (byte)5,
                _ => (byte)1,
            } : (byte)4;   // no answer before the handshake timed out
            _log($"socks: {from} -> {ip}:{port} failed: {ex.Message}");
            // The handshake token may already be cancelled by the timeout, so the failure reply is
            // written without it; the client may also have gone, hence the empty catch.
            try { await ReplyAsync(stream, code, null, CancellationToken.None); } catch { }
            return null;
        }

        try { await ReplyAsync(stream, 0, target.Client.LocalEndPoint as IPEndPoint, ct); }
        catch { target.Dispose(); throw; }
        return target;
    }

    private static async Task ReplyAsync(NetworkStream stream, byte code, IPEndPoint? bound, CancellationToken ct)
    {
        // Fixed 10-byte reply: VER, REP, RSV, ATYP 1, then four address and two port bytes, all
        // zero when there is no bound endpoint.
        var reply = new byte[10];
        reply[0] = 5;
        reply[1] = code;
        reply[3] = 1;
        if (bound is not null)
        {
            bound.Address.MapToIPv4().GetAddressBytes().CopyTo(reply, 4);
            reply[8] = (byte)(bound.Port >> 8);
            reply[9] = (byte)bound.Port;
        }
        await stream.WriteAsync(reply, ct);
    }

    /// <summary>Copies both ways; an end of stream is passed on, an error ends both.</summary>
    private static async Task RelayAsync(TcpClient a, TcpClient b, CancellationToken ct)
    {
        var up = PumpAsync(a, b, ct);
        var down = PumpAsync(b, a, ct);
        var first = await Task.WhenAny(up, down);
        // Only a faulted pump closes both sockets; a clean end of stream has already been passed
        // on by Shutdown, and the other direction keeps running until it ends too.
        if (!first.IsCompletedSuccessfully) { a.Dispose(); b.Dispose(); }
        try { await Task.WhenAll(up, down); } catch { /* already closed */ }
    }

    private static async Task PumpAsync(TcpClient from, TcpClient to, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        var input = from.GetStream();
        var output = to.GetStream();
        int n;
        while ((n = await input.ReadAsync(buffer, ct)) > 0)
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
        // Half-closes the destination's send side so the peer sees end of stream while data can
        // still flow the other way.
        to.Client.Shutdown(SocketShutdown.Send);
    }

    private bool IsAllowed(IPAddress ip) =>
        ip.AddressFamily == AddressFamily.InterNetwork
        && _allowed.Any(a => NetworkInspector.ToCidr(ip.ToString(), a.Bits) == a.Cidr);

    // Open connections are kept so StopAsync can close them.
    private bool Track(TcpClient c)
    {
        lock (_gate)
        {
            // Checked under the same lock StopAsync uses to clear _listener and close _open, so a
            // connection accepted or connected while stopping is disposed here instead of
            // outliving the stop.
            if (_listener is null) { c.Dispose(); return false; }
            _open.Add(c);
            return true;
        }
    }

    private void Untrack(TcpClient c)
    {
        lock (_gate) _open.Remove(c);
        c.Dispose();
    }
}
