/*
 * Runs one HSMS connection on the equipment side. ConnectAsync either connects actively and
 * completes the Select exchange within T6, or it starts a listener. The listener's accept loop
 * serves one host at a time and drops a host that sends no Select.req within T7. Each link runs a
 * receive loop: it reads length-prefixed frames, answers control messages, matches replies to
 * waiting sends by system bytes, and hands primary messages to the message handler on separate
 * tasks. Connect, disconnect, link loss and reconnect all run under the connection manager's Sync
 * semaphore. A lost link fails the waiting replies; an active session with AutoReconnect retries
 * after T5. Frames and connection events are reported through DiagnosticReceived.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Gem.Services;
using BRAVANIA.SecsGem.Hsms;
using BRAVANIA.SecsGem.Secs2;

namespace Plugin.Automation.SecsGem.Transport;

/// <summary>
/// One HSMS-SS connection (SEMI E37): passive listen or active connect, select, linktest, data
/// messages both ways and separate. Socket resources, tasks and state live in the connection manager.
/// </summary>
internal sealed class HsmsSession : ISecsGemSession
{
    private readonly SecsGemConnectionOptions _options;
    /// <summary>
    /// Used only to word connection failures through HsmsSessionHelpers.CreateConnectionException.
    /// </summary>
    private readonly SecsGemOptions _optionsSnapshot;
    private readonly SecsGemSessionState _sessionState;
    private readonly ISecsGemMessageHandler _messageHandler;
    private readonly IHsmsConnectionManager _connection;
    private readonly HsmsTraceSession _trace;
    /// <summary>
    /// Sends that wait for a reply, keyed by the system bytes of their primary message. The receive
    /// loop completes an entry; SendAsync always removes it.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<HsmsFrame>> _pendingReplies = new();
    /// <summary>
    /// Serializes socket writes, so frames from concurrent senders, the receive loop and handler
    /// tasks never interleave on the stream.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Once a control state machine is attached, control mode reads and writes go through it
    /// instead of the session state.
    /// </summary>
    private SecsGemControlStateMachine? _controlStateMachine;
    /// <summary>
    /// Incremented only through NextSystemBytes. It starts at 0, so the first id is 1. After
    /// int.MaxValue it wraps to int.MinValue, which the cast turns into 0x80000000, and the ids
    /// keep counting through the uint range.
    /// </summary>
    private int _systemBytes;

    public HsmsSession(SecsGemConnectionOptions options, SecsGemSessionState sessionState, ISecsGemMessageHandler messageHandler, ISecsGemVariableRegistry variableRegistry)
    {
        _options = options;
        _optionsSnapshot = HsmsSessionHelpers.CreateLegacyOptionsSnapshot(options);
        _sessionState = sessionState;
        _messageHandler = messageHandler;
        _connection = new HsmsConnectionManager(sessionState);
        // The trace session gets delegates rather than values. It therefore reads the current
        // device id and session token source at each use. Its sends go through SendAsync, so they
        // require the Selected state.
        _trace = new HsmsTraceSession(variableRegistry, NextSystemBytes, () => _options.DeviceId, SendAsync, Raise, () => _connection.SessionCts);
    }

    public event Action<SecsGemDiagnosticEvent>? DiagnosticReceived;

    public HsmsConnectionState State => _connection.State;

    public bool IsConnected => _connection.IsConnected;

    /// <summary>
    /// Reads through the attached control state machine if there is one, otherwise from the session
    /// state.
    /// </summary>
    public GemControlMode ControlMode => _controlStateMachine?.ControlMode ?? _sessionState.ControlMode;

    public string? LocalEndpoint => _connection.LocalEndpoint;

    public string? LocalAddressHint => _connection.LocalAddressHint;

    public string? RemoteEndpoint => _connection.RemoteEndpoint;

    public void AttachControlStateMachine(SecsGemControlStateMachine controlStateMachine) => _controlStateMachine = controlStateMachine;

    public void SetControlMode(GemControlMode mode)
    {
        if (_controlStateMachine is null)
            _sessionState.SetControlMode(mode);
        else
            _controlStateMachine.SetControlMode(mode);
    }

    /// <summary>Active: connects and selects (T6). Passive: returns once listening.</summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Sync keeps connect, disconnect, link loss and reconnect from running at the same time.
        await _connection.Sync.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Connecting works only from NotConnected. A call while connected, connecting or
            // listening returns without doing anything.
            if (_connection.State != HsmsConnectionState.NotConnected)
                return;
            // A session left from a lost active link (e.g. waiting T5 to reconnect) ends here.
            _connection.SessionCts?.Cancel();
            var sessionCts = new CancellationTokenSource();
            // The new token source cancels everything started for this session: the receive,
            // accept, linktest and reconnect tasks.
            _connection.BeginSession(sessionCts);
            try
            {
                if (_options.IsActive)
                    await ConnectActiveAsync(sessionCts.Token, ct).ConfigureAwait(false);
                else
                    StartListening(sessionCts.Token);
            }
            catch (Exception ex)
            {
                // Runs while Sync is still held, as CloseAsync requires. The failed attempt's
                // socket, listener and tasks are then cleaned up before the error leaves.
                await CloseAsync().ConfigureAwait(false);
                // A cancellation by the caller's own token is rethrown unchanged. Any other
                // failure is reported and rethrown wrapped.
                if (ex is OperationCanceledException && ct.IsCancellationRequested)
                    throw;
                var error = HsmsSessionHelpers.CreateConnectionException(_optionsSnapshot, ex);
                Raise(SecsGemDiagnosticLevel.Error, SecsGemDiagnosticDirection.Connection, "HSMS 连接失败", error.Message);
                throw error;
            }
        }
        finally
        {
            _connection.Sync.Release();
        }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        await _connection.Sync.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // With no session and no connection there is nothing to close.
            if (_connection.SessionCts is null && _connection.State == HsmsConnectionState.NotConnected)
                return;
            // Separate.req is sent only when Selected. I/O or dispose errors are ignored because
            // the link is being closed anyway.
            if (_connection.State == HsmsConnectionState.Selected)
            {
                try
                {
                    await WriteFrameAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.SeparateReq, NextSystemBytes()), null), ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException)
                {
                }
            }

            _connection.SetState(HsmsConnectionState.Disconnecting);
            await CloseAsync().ConfigureAwait(false);
            Raise(SecsGemDiagnosticLevel.Information, SecsGemDiagnosticDirection.Connection, "HSMS 连接已断开", $"{_options.Host}:{_options.Port}");
        }
        finally
        {
            _connection.Sync.Release();
        }
    }

    /// <summary>Sends Linktest.req and waits T6 for Linktest.rsp.</summary>
    public async Task SendLinktestAsync(CancellationToken ct = default)
    {
        // The response source is set before Linktest.req is written, so a fast Linktest.rsp read
        // by the receive loop is not missed. Continuations run asynchronously, so the waiter never
        // resumes inline on the receive loop.
        var response = _connection.LinktestResponseSource = new TaskCompletionSource<SecsHeader>(TaskCreationOptions.RunContinuationsAsynchronously);
        await WriteFrameAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.LinktestReq, NextSystemBytes()), null), ct).ConfigureAwait(false);
        try
        {
            await response.Task.WaitAsync(_options.T6, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException($"等待 Linktest.rsp 超时（T6={_options.T6.TotalSeconds:0.###} 秒）。");
        }
    }

    /// <summary>
    /// Sends a data message under new system bytes; with the wait bit set, waits T3 for the reply
    /// that carries them and returns it, else returns null.
    /// </summary>
    public async Task<SecsMessage?> SendAsync(SecsMessage message, CancellationToken ct = default)
    {
        // Data messages go out only in the Selected state. After Deselect or link loss the state
        // is different, so callers get an exception immediately.
        if (_connection.State != HsmsConnectionState.Selected)
            throw new InvalidOperationException($"HSMS 连接 {_options.ConnectionId} 未处于 Selected 状态。");
        var systemBytes = NextSystemBytes();
        var frame = new HsmsFrame(SecsHeader.Data(message.DeviceId, message.Stream, message.Function, message.WaitBit, systemBytes), message.Body);
        if (!message.WaitBit)
        {
            await WriteFrameAsync(frame, ct).ConfigureAwait(false);
            return null;
        }

        var reply = new TaskCompletionSource<HsmsFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The reply entry is registered before the frame is written, so a reply that arrives at
        // once still finds its waiter.
        _pendingReplies[systemBytes] = reply;
        try
        {
            await WriteFrameAsync(frame, ct).ConfigureAwait(false);
            return SecsMessage.FromFrame(await reply.Task.WaitAsync(_options.T3, ct).ConfigureAwait(false));
        }
        catch (TimeoutException)
        {
            // The reply function is the primary function plus one: for S1F1 the message names
            // S1F2.
            throw new TimeoutException($"等待 S{message.Stream}F{message.Function + 1} 回复超时（T3={_options.T3.TotalSeconds:0.###} 秒），SystemBytes={systemBytes}。");
        }
        finally
        {
            // Runs on success, timeout and failure alike. A reply that arrives after this point is
            // reported as unmatched.
            _pendingReplies.TryRemove(systemBytes, out _);
        }
    }

    private async Task ConnectActiveAsync(CancellationToken session, CancellationToken ct)
    {
        _connection.SetState(HsmsConnectionState.Connecting);
        var client = new TcpClient();
        try
        {
            // ConnectTimeout bounds only the TCP connect. Either the session token or the caller's
            // token can also cancel it.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(session, ct);
            connectCts.CancelAfter(_options.ConnectTimeout);
            await client.ConnectAsync(_options.Host, _options.Port, connectCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            client.Dispose();
            // A cancellation here is the connect timeout, not the T6 the helper would name.
            if (ex is OperationCanceledException && !session.IsCancellationRequested && !ct.IsCancellationRequested)
                throw new TimeoutException($"TCP 连接超时（ConnectTimeout={_options.ConnectTimeout.TotalSeconds:0.###} 秒）。", ex);
            throw;
        }

        var stream = client.GetStream();
        _connection.BindActiveClient(client, stream);
        _connection.SetState(HsmsConnectionState.TcpConnected);
        Raise(SecsGemDiagnosticLevel.Information, SecsGemDiagnosticDirection.Connection, "HSMS TCP 已连接", RemoteEndpoint);
        // The Select response source is set, and the receive loop started, before Select.req is
        // written, so the Select.rsp is read and delivered.
        var response = _connection.SelectResponseSource = new TaskCompletionSource<SecsHeader>(TaskCreationOptions.RunContinuationsAsynchronously);
        _connection.ReceiveTask = RunLinkAsync(stream, session);
        await WriteFrameAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.SelectReq, NextSystemBytes()), null), ct).ConfigureAwait(false);
        SecsHeader selectRsp;
        try
        {
            selectRsp = await response.Task.WaitAsync(_options.T6, ct).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            // CreateConnectionException words a cancellation in active mode as the T6 timeout.
            throw new OperationCanceledException(ex.Message, ex);
        }

        // Any nonzero SelectStatus means the host refused the session. The throw reaches
        // ConnectAsync, which closes the link.
        if (selectRsp.Status != 0)
            throw new InvalidOperationException($"Select.rsp 拒绝，SelectStatus={selectRsp.Status}。");
        _connection.SetState(HsmsConnectionState.Selected);
        Raise(SecsGemDiagnosticLevel.Information, SecsGemDiagnosticDirection.Connection, "HSMS 已 Selected", RemoteEndpoint);
        // Periodic linktests begin only after Select succeeds.
        StartLinktestLoop(stream, session);
    }

    private void StartListening(CancellationToken session)
    {
        var listener = new TcpListener(HsmsSessionHelpers.ResolvePassiveListenAddress(_options.Host), _options.Port);
        _connection.BindPassiveListener(listener);
        // The state is Connecting while listening. ConnectAsync therefore ignores further calls
        // until CloseAsync runs.
        listener.Start();
        _connection.SetState(HsmsConnectionState.Connecting);
        _connection.AcceptTask = AcceptLoopAsync(listener, session);
        Raise(SecsGemDiagnosticLevel.Information, SecsGemDiagnosticDirection.Connection, "HSMS 被动监听已启动", LocalEndpoint);
    }

    /// <summary>Serves one host at a time; when its link ends the next one is accepted.</summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken session)
    {
        while (!session.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Cancelling the session ends the accept. Any other accept error is reported, and
                // the loop stops in both cases.
                client = await listener.AcceptTcpClientAsync(session).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!session.IsCancellationRequested)
                    Raise(SecsGemDiagnosticLevel.Error, SecsGemDiagnosticDirection.Connection, "HSMS 监听已停止", ex.Message);
                return;
            }

            var stream = client.GetStream();
            // Set before the link starts, so the Select.req the link handles can complete it.
            var selected = _connection.PassiveSelectedSource = new TaskCompletionSource<SecsHeader>(TaskCreationOptions.RunContinuationsAsynchronously);
            _connection.BindAcceptedClient(client, stream);
            _connection.SetState(HsmsConnectionState.TcpConnected);
            Raise(SecsGemDiagnosticLevel.Information, SecsGemDiagnosticDirection.Connection, "HSMS 主机已连接", RemoteEndpoint);
            var link = _connection.ReceiveTask = RunLinkAsync(stream, session);
            // T7: a host that sends no Select.req in time is dropped.
            var t7 = Task.Delay(_options.T7, session);
            // Waits for whichever comes first: Select, the link ending, or T7. Only a T7 timeout
            // outside cancellation drops the host. Disposing the client makes the link's read
            // fail, and the link then runs its own cleanup.
            if (await Task.WhenAny(selected.Task, link, t7).ConfigureAwait(false) == t7 && !session.IsCancellationRequested)
            {
                Raise(SecsGemDiagnosticLevel.Warning, SecsGemDiagnosticDirection.Connection, "HSMS 未选择，断开主机", HsmsSessionHelpers.CreateConnectionException(_optionsSnapshot, new OperationCanceledException()).Message);
                client.Dispose();
            }

            // The next host is accepted only after this link ends, which keeps it to one host at a
            // time.
            await link.ConfigureAwait(false);
        }
    }

    /// <summary>Reads and handles frames until the link ends; never throws.</summary>
    private async Task RunLinkAsync(NetworkStream stream, CancellationToken session)
    {
        try
        {
            // The loop ends when the peer closes between frames (ReadFrameAsync returns null) or
            // when HandleFrameAsync returns false for Separate.req.
            while (await ReadFrameAsync(stream, session).ConfigureAwait(false) is { } frame
                && await HandleFrameAsync(frame, session).ConfigureAwait(false))
            {
            }

            Raise(SecsGemDiagnosticLevel.Information, SecsGemDiagnosticDirection.Connection, "HSMS 链路已关闭", null);
        }
        catch (Exception ex)
        {
            // After DisconnectAsync cancelled the session the failed read is expected.
            if (session.IsCancellationRequested)
                return;
            Raise(SecsGemDiagnosticLevel.Warning, SecsGemDiagnosticDirection.Connection, "HSMS 链路中断", ex.Message);
        }

        // Runs after a clean end and after an error outside cancellation.
        await OnLinkLostAsync(stream, session).ConfigureAwait(false);
    }

    private async Task OnLinkLostAsync(NetworkStream stream, CancellationToken session)
    {
        try
        {
            // Waits with the session token. CloseAsync cancels the session while holding Sync and
            // then awaits this task, so the wait throws and returns instead of deadlocking.
            await _connection.Sync.WaitAsync(session).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // A link that connect or disconnect already replaced or closed is not this loop's.
            if (!ReferenceEquals(_connection.Stream, stream))
                return;
            _connection.DisposeCurrentClient();
            // Waiting senders get an IOException now, instead of waiting out T3.
            FailPendingReplies();
            // Passive keeps listening for the next host; active waits T5 to reconnect when asked to.
            _connection.SetState(_options.IsActive ? HsmsConnectionState.NotConnected : HsmsConnectionState.Connecting);
            // Without AutoReconnect an active session stays NotConnected until ConnectAsync is
            // called again.
            if (_options.IsActive && _options.AutoReconnect)
                _connection.MaintenanceTask = ReconnectAsync(session);
        }
        finally
        {
            _connection.Sync.Release();
        }
    }

    private async Task ReconnectAsync(CancellationToken session)
    {
        try
        {
            while (true)
            {
                // T5 passes before each attempt, including the first.
                await Task.Delay(_options.T5, session).ConfigureAwait(false);
                await _connection.Sync.WaitAsync(session).ConfigureAwait(false);
                try
                {
                    // If a ConnectAsync call got in first, reconnecting stops.
                    if (_connection.State != HsmsConnectionState.NotConnected)
                        return;
                    await ConnectActiveAsync(session, session).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex) when (!session.IsCancellationRequested)
                {
                    // A failed attempt leaves NotConnected with no client, so the loop can try
                    // again after the next T5.
                    _connection.DisposeCurrentClient();
                    _connection.SetState(HsmsConnectionState.NotConnected);
                    Raise(SecsGemDiagnosticLevel.Warning, SecsGemDiagnosticDirection.Connection, "HSMS 重连失败", HsmsSessionHelpers.CreateConnectionException(_optionsSnapshot, ex).Message);
                }
                finally
                {
                    _connection.Sync.Release();
                }
            }
        }
        catch (Exception) when (session.IsCancellationRequested)
        {
        }
    }

    private void StartLinktestLoop(NetworkStream stream, CancellationToken session)
    {
        // A LinktestInterval of zero or less turns periodic linktests off.
        if (_options.LinktestInterval > TimeSpan.Zero)
            _connection.MaintenanceTask = LinktestLoopAsync(stream, session);
    }

    private async Task LinktestLoopAsync(NetworkStream stream, CancellationToken session)
    {
        try
        {
            while (true)
            {
                await Task.Delay(_options.LinktestInterval, session).ConfigureAwait(false);
                // The loop stops once the link is no longer Selected or another stream has
                // replaced it.
                if (_connection.State != HsmsConnectionState.Selected || !ReferenceEquals(_connection.Stream, stream))
                    return;
                await SendLinktestAsync(session).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            if (session.IsCancellationRequested)
                return;
            // A linktest without answer means the link is gone; closing it lets the receive loop clean up.
            Raise(SecsGemDiagnosticLevel.Warning, SecsGemDiagnosticDirection.Connection, "HSMS Linktest 失败，断开链路", ex.Message);
            // Disposing the stream makes the receive loop's read fail. RunLinkAsync then reports
            // the loss and runs OnLinkLostAsync.
            stream.Dispose();
        }
    }

    /// <summary>Returns false when the link is to end (Separate.req).</summary>
    private async Task<bool> HandleFrameAsync(HsmsFrame frame, CancellationToken session)
    {
        var header = frame.Header;
        // A nonzero PType is not a SECS-II message, so it is rejected and the link goes on.
        if (header.PType != 0)
        {
            // Reject.req reason 2: PType not supported.
            await WriteFrameAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.RejectReq, header.SystemBytes, header.DeviceId, header.PType, 2), null), session).ConfigureAwait(false);
            return true;
        }

        switch (header.SType)
        {
            // An odd function is a primary message; an even function is a reply.
            case HsmsMessageType.DataMessage when header.Function % 2 == 1:
                // Off the receive loop, so a handler that sends and waits can still get its reply.
                _ = Task.Run(() => HandlePrimaryAsync(frame, session), CancellationToken.None);
                break;
            case HsmsMessageType.DataMessage:
                // A reply completes the waiting send registered under its system bytes.
                if (_pendingReplies.TryRemove(header.SystemBytes, out var pending))
                    pending.TrySetResult(frame);
                else
                    Raise(SecsGemDiagnosticLevel.Warning, SecsGemDiagnosticDirection.Receive, "未匹配的回复", HsmsSessionHelpers.FormatSecsMessageSummary("RECV", header));
                break;
            case HsmsMessageType.SelectReq:
                // SelectStatus 1: communication already active.
                var alreadySelected = _connection.State == HsmsConnectionState.Selected;
                if (!alreadySelected)
                    _connection.SetState(HsmsConnectionState.Selected);
                await WriteFrameAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.SelectRsp, header.SystemBytes, header.DeviceId, status: alreadySelected ? (byte)1 : (byte)0), null), session).ConfigureAwait(false);
                if (!alreadySelected)
                {
                    Raise(SecsGemDiagnosticLevel.Information, SecsGemDiagnosticDirection.Connection, "HSMS 已 Selected", RemoteEndpoint);
                    // Completes the accept loop's wait for Select in passive mode.
                    _connection.PassiveSelectedSource?.TrySetResult(header);
                    // Stream is bound before the receive loop starts, so it is set while a frame
                    // is being handled.
                    StartLinktestLoop(_connection.Stream!, session);
                }
                break;
            case HsmsMessageType.SelectRsp:
                _connection.SelectResponseSource?.TrySetResult(header);
                break;
            case HsmsMessageType.DeselectReq:
                // Falling back to TcpConnected makes SendAsync refuse data until the next Select.
                _connection.SetState(HsmsConnectionState.TcpConnected);
                await WriteFrameAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.DeselectRsp, header.SystemBytes, header.DeviceId), null), session).ConfigureAwait(false);
                break;
            case HsmsMessageType.DeselectRsp:
                break;
            case HsmsMessageType.LinktestReq:
                await WriteFrameAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.LinktestRsp, header.SystemBytes), null), session).ConfigureAwait(false);
                break;
            case HsmsMessageType.LinktestRsp:
                _connection.LinktestResponseSource?.TrySetResult(header);
                break;
            case HsmsMessageType.RejectReq:
                Raise(SecsGemDiagnosticLevel.Warning, SecsGemDiagnosticDirection.Receive, "HSMS 消息被拒绝", $"SType={header.Stream}, Reason={header.Status}, SystemBytes={header.SystemBytes}");
                break;
            case HsmsMessageType.SeparateReq:
                // Returning false ends the receive loop, and the link is then treated as lost.
                return false;
            default:
                // Reject.req reason 1: SType not supported.
                await WriteFrameAsync(new HsmsFrame(SecsHeader.Control(HsmsMessageType.RejectReq, header.SystemBytes, header.DeviceId, (byte)header.SType, 1), null), session).ConfigureAwait(false);
                break;
        }

        return true;
    }

    private async Task HandlePrimaryAsync(HsmsFrame request, CancellationToken session)
    {
        try
        {
            // The handler returns the reply frame, or null when there is none to send.
            var reply = await _messageHandler.HandleAsync(request, session).ConfigureAwait(false);
            if (reply is null)
                return;
            // A reply is written only when the primary message asked for one with the wait bit.
            if (request.Header.WaitBit)
                await WriteFrameAsync(reply, session).ConfigureAwait(false);
            // A trace is started only after the reply has gone out, and only when a trace request
            // came out of that request and reply.
            if (_trace.TryCreateAcceptedTraceRequest(request, reply, out var traceRequest) && traceRequest is not null)
                _trace.Start(traceRequest);
        }
        catch (Exception ex)
        {
            if (!session.IsCancellationRequested)
                Raise(SecsGemDiagnosticLevel.Warning, SecsGemDiagnosticDirection.Receive, "SECS 消息处理失败", $"{HsmsSessionHelpers.FormatSecsMessageSummary("RECV", request.Header)}：{ex.Message}");
        }
    }

    /// <summary>A frame is a 4-byte length, the 10-byte header and the body; T8 bounds each read once a frame has begun.</summary>
    private async Task<HsmsFrame?> ReadFrameAsync(NetworkStream stream, CancellationToken session)
    {
        var prefix = new byte[4];
        // The first byte is read under the session token only, so the idle time between frames has
        // no limit. Reading 0 bytes here means the peer closed cleanly.
        if (await stream.ReadAsync(prefix.AsMemory(0, 1), session).ConfigureAwait(false) == 0)
            return null;
        using var t8 = CancellationTokenSource.CreateLinkedTokenSource(session);
        await ReadExactlyAsync(stream, prefix.AsMemory(1), t8, session).ConfigureAwait(false);
        // The big-endian length covers the header and body but not these 4 bytes. A header-only
        // control message therefore has length 10.
        var length = BinaryPrimitives.ReadUInt32BigEndian(prefix);
        // A length below the header size, or above MaxFrameLength, ends the link through the
        // receive loop's catch.
        if (length < SecsHeader.Length || length > _options.MaxFrameLength)
            throw new InvalidDataException($"HSMS 帧长度 {length} 无效（MaxFrameLength={_options.MaxFrameLength}）。");
        var message = new byte[length];
        await ReadExactlyAsync(stream, message, t8, session).ConfigureAwait(false);
        var frame = HsmsFrame.Parse(message);
        RaiseFrame("RECV", frame.Header);
        return frame;
    }

    private async Task ReadExactlyAsync(NetworkStream stream, Memory<byte> buffer, CancellationTokenSource t8, CancellationToken session)
    {
        for (var offset = 0; offset < buffer.Length;)
        {
            // T8 is restarted before each read, so it bounds the gap between chunks, not the whole
            // frame. With T8 = 5 s, three chunks 4 s apart still succeed.
            t8.CancelAfter(_options.T8);
            int read;
            try
            {
                read = await stream.ReadAsync(buffer[offset..], t8.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!session.IsCancellationRequested)
            {
                throw new TimeoutException($"HSMS 帧接收超时（T8={_options.T8.TotalSeconds:0.###} 秒）。");
            }

            // Zero bytes in the middle of a frame means the peer closed before the frame was
            // complete.
            if (read == 0)
                throw new EndOfStreamException("HSMS 帧未收完，连接已关闭。");
            offset += read;
        }
    }

    private async Task WriteFrameAsync(HsmsFrame frame, CancellationToken ct)
    {
        var stream = _connection.Stream ?? throw new InvalidOperationException($"HSMS 连接 {_options.ConnectionId} 未建立。");
        // The frame is serialized before the lock is taken, so the lock covers only the write.
        var bytes = frame.ToBytes();
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        // The frame is reported only after a successful write.
        RaiseFrame("SEND", frame.Header);
    }

    /// <summary>Caller holds Sync: cancels the session, closes client and listener, ends the tasks, resets the state.</summary>
    private async Task CloseAsync()
    {
        // Cancelling first releases loops that are waiting on Sync, on delays or on reads, so the
        // tasks below can end.
        _connection.SessionCts?.Cancel();
        // The tasks are collected before the resources are disposed. Tasks that were never started
        // are skipped.
        var tasks = new[] { _connection.ReceiveTask, _connection.AcceptTask, _connection.MaintenanceTask }.OfType<Task>().ToArray();
        _connection.DisposeCurrentClient();
        _connection.Listener?.Stop();
        await Task.WhenAll(tasks).ConfigureAwait(false);
        _trace.Dispose();
        FailPendingReplies();
        _connection.ClearSocketResourcesAfterDisconnect();
    }

    /// <summary>
    /// Entries are not removed here; each SendAsync removes its own in its finally.
    /// </summary>
    private void FailPendingReplies()
    {
        foreach (var pending in _pendingReplies.Values)
            pending.TrySetException(new IOException($"HSMS 连接 {_options.ConnectionId} 已断开。"));
    }

    /// <summary>
    /// Interlocked makes ids unique across concurrent senders. unchecked lets the cast wrap without
    /// throwing.
    /// </summary>
    private uint NextSystemBytes() => unchecked((uint)Interlocked.Increment(ref _systemBytes));

    /// <summary>
    /// Example: LinktestReq is shown as "SEND Linktest.req", while a data message gets the SxFy
    /// summary.
    /// </summary>
    private void RaiseFrame(string direction, SecsHeader header)
    {
        // Control messages are named without an SxFy so the debug screen keeps them out of the SECS list.
        var message = header.IsDataMessage
            ? HsmsSessionHelpers.FormatSecsMessageSummary(direction, header)
            : $"{direction} {header.SType.ToString().Replace("Req", ".req").Replace("Rsp", ".rsp")}";
        Raise(SecsGemDiagnosticLevel.Information,
            direction == "SEND" ? SecsGemDiagnosticDirection.Send : SecsGemDiagnosticDirection.Receive,
            message,
            HsmsSessionHelpers.FormatHsmsHeader(direction == "SEND" ? "TX" : "RX", header));
    }

    /// <summary>
    /// Stamped with local time and tagged with this connection's id. Nothing happens when there are
    /// no subscribers.
    /// </summary>
    private void Raise(SecsGemDiagnosticLevel level, SecsGemDiagnosticDirection direction, string message, string? detail)
        => DiagnosticReceived?.Invoke(new SecsGemDiagnosticEvent(DateTimeOffset.Now, level, direction, message, detail, _options.ConnectionId));
}
