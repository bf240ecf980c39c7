using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using BRAVANIA.SecsGem.Secs2;

namespace Plugin.Automation.SecsGem.Tests;

/// <summary>
/// Plays the HSMS host on loopback: connects (or accepts an active equipment), and sends and
/// receives frames (4-byte length, 10-byte header, SECS-II body). Every wait is bounded by Timeout.
/// </summary>
internal sealed class HsmsTestHost : IAsyncDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly Queue<HsmsFrame> _unsolicited = new();
    private uint _systemBytes = 0x10000;

    private HsmsTestHost(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    public ushort DeviceId { get; set; }

    public static async Task<HsmsTestHost> ConnectAsync(int port)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Timeout);
        return new HsmsTestHost(client);
    }

    /// <summary>A started listener on a free loopback port, for an active session to connect to.</summary>
    public static TcpListener Listen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    public static int PortOf(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>A port nothing listens on (found by binding port 0, then released).</summary>
    public static int FreePort()
    {
        var listener = Listen();
        var port = PortOf(listener);
        listener.Stop();
        return port;
    }

    public static async Task<HsmsTestHost> AcceptAsync(TcpListener listener)
        => new(await listener.AcceptTcpClientAsync().WaitAsync(Timeout));

    /// <summary>Sends Select.req and expects Select.rsp with status 0.</summary>
    public async Task SelectAsync()
    {
        var rsp = await ExchangeAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.SelectReq, NextSystemBytes()), null));
        if (rsp.Header.SType != HsmsMessageType.SelectRsp || rsp.Header.Status != 0)
            throw new InvalidOperationException($"Select refused: {rsp.Header}");
    }

    /// <summary>Passive host side of an active equipment: waits for Select.req and accepts it.</summary>
    public async Task AcceptSelectAsync()
    {
        var req = await ReceiveAsync();
        if (req.Header.SType != HsmsMessageType.SelectReq)
            throw new InvalidOperationException($"Expected Select.req, got {req.Header}");
        await WriteAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.SelectRsp, req.Header.SystemBytes), null));
    }

    public async Task LinktestAsync()
    {
        var rsp = await ExchangeAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.LinktestReq, NextSystemBytes()), null));
        if (rsp.Header.SType != HsmsMessageType.LinktestRsp)
            throw new InvalidOperationException($"Expected Linktest.rsp, got {rsp.Header}");
    }

    /// <summary>Sends a primary data message; with wait, returns the reply carrying its system bytes.</summary>
    public async Task<HsmsFrame?> SendAsync(byte stream, byte function, SecsItem? body, bool wait)
    {
        var frame = new HsmsFrame(SecsHeader.Data(DeviceId, stream, function, wait, NextSystemBytes()), body);
        if (wait)
            return await ExchangeAsync(frame);
        await WriteAsync(frame);
        return null;
    }

    /// <summary>Answers a primary with function + 1 and its system bytes.</summary>
    public Task ReplyAsync(HsmsFrame request, SecsItem? body)
        => WriteAsync(new HsmsFrame(SecsHeader.Data(request.Header.DeviceId, request.Header.Stream, (byte)(request.Header.Function + 1), false, request.Header.SystemBytes), body));

    /// <summary>The next frame the equipment sends on its own; a Linktest.req is answered before it is returned.</summary>
    public async Task<HsmsFrame> ReceiveAsync()
    {
        var frame = _unsolicited.Count > 0 ? _unsolicited.Dequeue() : await ReadAsync() ?? throw new EndOfStreamException("The equipment closed the link.");
        if (frame.Header.SType == HsmsMessageType.LinktestReq)
            await WriteAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.LinktestRsp, frame.Header.SystemBytes), null));
        return frame;
    }

    public async Task WriteAsync(HsmsFrame frame) => await _stream.WriteAsync(frame.ToBytes()).AsTask().WaitAsync(Timeout);

    /// <summary>The next frame off the wire, or null once the equipment has closed the link.</summary>
    public async Task<HsmsFrame?> ReadAsync()
    {
        var prefix = new byte[4];
        if (!await FillAsync(prefix))
            return null;
        var message = new byte[BinaryPrimitives.ReadUInt32BigEndian(prefix)];
        return await FillAsync(message) ? HsmsFrame.Parse(message) : throw new EndOfStreamException("Frame cut short.");
    }

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task<HsmsFrame> ExchangeAsync(HsmsFrame request)
    {
        await WriteAsync(request);
        while (true)
        {
            var frame = await ReadAsync() ?? throw new EndOfStreamException("The equipment closed the link.");
            if (frame.Header.SystemBytes == request.Header.SystemBytes)
                return frame;
            _unsolicited.Enqueue(frame);
        }
    }

    private async Task<bool> FillAsync(byte[] buffer)
    {
        try
        {
            await _stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(Timeout);
            return true;
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException)
        {
            return false;
        }
    }

    private uint NextSystemBytes() => ++_systemBytes;
}
