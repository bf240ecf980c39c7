/*
 * Drives an HsmsSession over loopback TCP against an HsmsTestHost, in passive mode (the session
 * listens and the host connects and selects) and in active mode (the host listens and the session
 * dials). CreateSession builds each session with one-second timers, auto-reconnect off, an echo
 * handler and an empty variable registry. It also routes the session's diagnostics into a queue
 * that the assertions inspect. Each test connects first, exchanges control or data messages, then
 * checks the link state and calls DisconnectAsync to end the link.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Hsms;
using BRAVANIA.SecsGem.Secs2;
using Plugin.Automation.SecsGem.Transport;
using Xunit;

namespace Plugin.Automation.SecsGem.Tests.Transport;

public sealed class HsmsSessionTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this queue only holds diagnostics from the
    /// session that test created.
    /// </summary>
    private readonly ConcurrentQueue<SecsGemDiagnosticEvent> _diagnostics = new();

    [Fact]
    public async Task Passive_SelectsThenRoundTripsDataBothWaysAndLinktest()
    {
        // Port 0 makes the passive listener pick a free port, which ListenPort later reads back.
        var session = CreateSession(isActive: false, port: 0);
        await using var host = await SelectedHostAsync(session);
        Assert.Equal(HsmsConnectionState.Selected, session.State);

        // Host primary → handler → reply with the request's system bytes.
        var reply = await host.SendAsync(1, 1, SecsItem.Ascii("hello"), wait: true);
        // EchoHandler answers with function + 1, so S1F1 comes back as S1F2 carrying the same
        // ASCII body.
        Assert.Equal(2, reply!.Header.Function);
        Assert.Equal("hello", Encoding.ASCII.GetString(reply.Body!.Data.Span));

        // Linktest both ways.
        await host.LinktestAsync();
        // Left pending because it completes only when the host answers; the host's ReceiveAsync
        // below replies to the Linktest.req it reads.
        var linktest = session.SendLinktestAsync();
        Assert.Equal(HsmsMessageType.LinktestReq, (await host.ReceiveAsync()).Header.SType);
        await linktest;

        // Equipment primary → host reply completes the send.
        var send = session.SendAsync(SecsMessage.Create(0, 6, 11, replyExpected: true, systemBytes: 0, body: SecsItem.U4(1)));
        // The send above stays pending until the host replies with the matching primary's system
        // bytes.
        var primary = await host.ReceiveAsync();
        Assert.Equal((6, 11, true), (primary.Header.Stream, primary.Header.Function, primary.Header.WaitBit));
        await host.ReplyAsync(primary, SecsItem.Binary(0));
        Assert.Equal(12, (await send)!.Function);

        await session.DisconnectAsync();
        // Disconnecting sends Separate.req to the host before the state drops to NotConnected.
        Assert.Equal(HsmsMessageType.SeparateReq, (await host.ReceiveAsync()).Header.SType);
        Assert.Equal(HsmsConnectionState.NotConnected, session.State);
        // The diagnostic carries the ConnectionId from the options, a "RECV S1F1 " message and an
        // "RX " detail.
        Assert.Contains(_diagnostics, e => e.Message.StartsWith("RECV S1F1 ") && e.Detail!.StartsWith("RX ") && e.ConnectionId == "EapHost");
        Assert.Contains(_diagnostics, e => e.Message == "SEND Linktest.req" && e.Direction == SecsGemDiagnosticDirection.Send);
    }

    [Fact]
    public async Task Active_ConnectsToListeningHostAndSelects()
    {
        var listener = HsmsTestHost.Listen();
        try
        {
            var session = CreateSession(isActive: true, port: HsmsTestHost.PortOf(listener));
            // Not awaited yet, because the session is only selected after the host accepts the
            // connection and answers Select.req below.
            var connect = session.ConnectAsync();
            await using var host = await HsmsTestHost.AcceptAsync(listener);
            await host.AcceptSelectAsync();
            await connect;
            Assert.Equal(HsmsConnectionState.Selected, session.State);
            await session.DisconnectAsync();
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion throws.
            listener.Stop();
        }
    }

    [Fact]
    public async Task Passive_HostWithoutSelectReq_IsDroppedAfterT7()
    {
        var session = CreateSession(isActive: false, port: 0);
        await session.ConnectAsync();
        await using var host = await HsmsTestHost.ConnectAsync(ListenPort(session));

        // The host never sends Select.req, so after T7 (one second) the session closes the socket
        // and the read returns null.
        Assert.Null(await host.ReadAsync());
        Assert.Contains(_diagnostics, e => e.Level == SecsGemDiagnosticLevel.Warning && e.Detail!.Contains("T7=1"));
        await session.DisconnectAsync();
    }

    [Fact]
    public async Task Passive_HostsSeparateReq_EndsTheLink()
    {
        var session = CreateSession(isActive: false, port: 0);
        await using var host = await SelectedHostAsync(session);

        // Separate.req is a control message; 1 is the system bytes value.
        await host.WriteAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.SeparateReq, 1), null));
        // A null read shows the session closed the connection after the separate.
        Assert.Null(await host.ReadAsync());
        await session.DisconnectAsync();
    }

    [Fact]
    public async Task Selected_SendsALinktestEveryInterval()
    {
        // A 100 ms interval lets three periodic linktests arrive well inside the test.
        var session = CreateSession(isActive: false, port: 0, linktestInterval: TimeSpan.FromMilliseconds(100));
        await using var host = await SelectedHostAsync(session);

        // ReceiveAsync answers each Linktest.req, so the link stays up for the next one.
        for (var i = 0; i < 3; i++)
            Assert.Equal(HsmsMessageType.LinktestReq, (await host.ReceiveAsync()).Header.SType);
        Assert.Equal(HsmsConnectionState.Selected, session.State);
        await session.DisconnectAsync();
    }

    [Fact]
    public async Task SendAsync_WithoutReplyWithinT3_ThrowsTimeout()
    {
        var session = CreateSession(isActive: false, port: 0);
        await using var host = await SelectedHostAsync(session);

        // The host reads the request but never replies, so after T3 (one second) the send faults,
        // naming "T3=1" in its message.
        var send = session.SendAsync(SecsMessage.Create(0, 1, 1, replyExpected: true, systemBytes: 0, body: null));
        await host.ReceiveAsync();
        var error = await Assert.ThrowsAsync<TimeoutException>(() => send);
        Assert.Contains("T3=1", error.Message);
        await session.DisconnectAsync();
    }

    [Fact]
    public async Task Active_RefusedConnection_ThrowsWordedException()
    {
        // Nothing listens on a free port, so the active TCP connect is refused.
        var port = HsmsTestHost.FreePort();
        var session = CreateSession(isActive: true, port: port);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => session.ConnectAsync());
        // The worded error must name the mode and the address with its port, and the state must
        // fall back to NotConnected.
        Assert.Contains($"模式 Active，地址 127.0.0.1:{port}", error.Message);
        Assert.Contains("TCP 连接失败", error.Message);
        Assert.Equal(HsmsConnectionState.NotConnected, session.State);
    }

    private HsmsSession CreateSession(bool isActive, int port, TimeSpan linktestInterval = default)
    {
        // Every timer is one second so the timeout tests end quickly, and AutoReconnect is off so
        // a dropped link stays down.
        var second = TimeSpan.FromSeconds(1);
        var options = new SecsGemConnectionOptions
        {
            ConnectionId = "EapHost", IsActive = isActive, Host = "127.0.0.1", Port = port,
            ConnectTimeout = second, T3 = second, T5 = second, T6 = second, T7 = second, T8 = second,
            AutoReconnect = false, LinktestInterval = linktestInterval
        };
        var session = new HsmsSession(options, new SecsGemSessionState(), new EchoHandler(), new NoVariables());
        // Subscribing before returning means diagnostics from ConnectAsync are captured too.
        session.DiagnosticReceived += _diagnostics.Enqueue;
        return session;
    }

    /// <summary>Starts the passive session listening and connects a host that selects.</summary>
    private static async Task<HsmsTestHost> SelectedHostAsync(HsmsSession session)
    {
        // For a passive session this only starts listening; it returns before any host connects.
        await session.ConnectAsync();
        var host = await HsmsTestHost.ConnectAsync(ListenPort(session));
        await host.SelectAsync();
        return host;
    }

    /// <summary>Port 0 lets the listener pick a free port; the session's local endpoint tells which.</summary>
    private static int ListenPort(HsmsSession session) => IPEndPoint.Parse(session.LocalEndpoint!).Port;

    /// <summary>Answers every primary with function + 1 and the request's body.</summary>
    private sealed class EchoHandler : ISecsGemMessageHandler
    {
        public Task<HsmsFrame?> HandleAsync(HsmsFrame request, CancellationToken cancellationToken)
        {
            var header = request.Header;
            // Copying DeviceId, Stream and SystemBytes pairs the reply with its request; the wait
            // bit is cleared because a reply expects no answer.
            return Task.FromResult<HsmsFrame?>(new HsmsFrame(SecsHeader.Data(header.DeviceId, header.Stream, (byte)(header.Function + 1), false, header.SystemBytes), request.Body));
        }
    }

    private sealed class NoVariables : ISecsGemVariableRegistry
    {
        /// <summary>
        /// Reports no status variable for any SVID; GetValue always yields an empty list.
        /// </summary>
        public bool TryGetStatusVariable(uint svid, [MaybeNullWhen(false)] out SecsGemVariableDef variable)
        {
            variable = null;
            return false;
        }

        public SecsItem GetValue(SecsGemVariableDef variable) => SecsItem.List();
    }
}
