/*
 * Runs GEM trace data collection for an HSMS session. After an S2F23 request has been answered
 * with an accepting reply, TryCreateAcceptedTraceRequest parses it into a SecsGemTraceRequest.
 * Start then launches a background loop that sends an S6F1 report of status variable values from
 * the registry once every period. The session supplies system bytes, device ID, the send function,
 * diagnostics and its own cancellation source through delegates. Only one trace runs at a time,
 * because Start and Dispose cancel the previous loop.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Hsms;
using BRAVANIA.SecsGem.Secs2;

namespace Plugin.Automation.SecsGem.Transport;

internal sealed class HsmsTraceSession : IDisposable
{
    private readonly ISecsGemVariableRegistry _variableRegistry;
    private readonly Func<uint> _nextSystemBytes;
    private readonly Func<ushort> _deviceId;
    private readonly Func<SecsMessage, CancellationToken, Task> _sendAsync;
    private readonly Action<SecsGemDiagnosticLevel, SecsGemDiagnosticDirection, string, string?> _raiseDiagnostic;
    /// <summary>
    /// Read at each Start, so a new trace is tied to whichever session source exists at that
    /// moment.
    /// </summary>
    private readonly Func<CancellationTokenSource?> _currentSessionCts;
    private CancellationTokenSource? _traceCts;
    private Task? _traceTask;

    public HsmsTraceSession(
        ISecsGemVariableRegistry variableRegistry,
        Func<uint> nextSystemBytes,
        Func<ushort> deviceId,
        Func<SecsMessage, CancellationToken, Task> sendAsync,
        Action<SecsGemDiagnosticLevel, SecsGemDiagnosticDirection, string, string?> raiseDiagnostic,
        Func<CancellationTokenSource?> currentSessionCts)
    {
        _variableRegistry = variableRegistry;
        _nextSystemBytes = nextSystemBytes;
        _deviceId = deviceId;
        _sendAsync = sendAsync;
        _raiseDiagnostic = raiseDiagnostic;
        _currentSessionCts = currentSessionCts;
    }

    public bool TryCreateAcceptedTraceRequest(HsmsFrame request, HsmsFrame reply, out SecsGemTraceRequest? traceRequest)
    {
        traceRequest = null;
        // Accepts only S2F23 whose reply is a non-empty Binary item starting with 0 and whose body
        // is a five-item list ending in a list. Malformed IDs or a non-ASCII period can still
        // throw InvalidDataException instead of returning false.
        if (request.Header.Stream != 2 || request.Header.Function != 23 || reply.Body is null || reply.Body.DataType != SecsDataType.Binary || reply.Body.Data.Span.Length == 0 || reply.Body.Data.Span[0] != 0 || request.Body is null || !request.Body.IsList || request.Body.Items.Count != 5 || !request.Body.Items[4].IsList)
        {
            return false;
        }

        var periodText = ReadAscii(request.Body.Items[1]).Trim();
        if (!TryParseTracePeriod(periodText, out var period))
        {
            return false;
        }

        // Items 0, 2 and 3 are read as single IDs and item 4 as the SVID list, alongside the
        // parsed period.
        traceRequest = new SecsGemTraceRequest(
            ReadSingleId(request.Body.Items[0]),
            period,
            ReadSingleId(request.Body.Items[2]),
            ReadSingleId(request.Body.Items[3]),
            request.Body.Items[4].Items.Select(ReadSingleId).ToArray());
        return true;
    }

    public void Start(SecsGemTraceRequest request)
    {
        _traceCts?.Cancel();
        _traceCts?.Dispose();
        // Linking to the session source makes the trace stop when the session is cancelled.
        _traceCts = _currentSessionCts() is { } sessionCts
            ? CancellationTokenSource.CreateLinkedTokenSource(sessionCts.Token)
            : new CancellationTokenSource();
        // CancellationToken.None lets the task always start, and the loop itself observes the
        // trace token.
        _traceTask = Task.Run(() => RunAsync(request, _traceCts.Token), CancellationToken.None);
        _raiseDiagnostic(SecsGemDiagnosticLevel.Information, SecsGemDiagnosticDirection.Connection, "Trace 采样已启动", $"TRID={request.TraceId}, Period={request.Period.TotalMilliseconds}ms, TOTSMP={request.TotalSamples}, REPGSZ={request.ReportGroupSize}");
    }

    internal static bool TryParseTracePeriod(string value, out TimeSpan period)
    {
        period = default;
        // The period is in units of 10 ms, so "50" gives 500 ms, while zero, negative or
        // non-integer text fails. Multiplying by 10d keeps large counts from overflowing int.
        if (string.IsNullOrWhiteSpace(value) || !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var units) || units <= 0)
        {
            return false;
        }

        period = TimeSpan.FromMilliseconds(units * 10d);
        return true;
    }

    internal static uint ReadSingleId(SecsItem item)
    {
        if (item.Data.Length == 0)
        {
            throw new InvalidDataException("SECS ID 不能为空。");
        }

        // Signed IDs are sign-extended and then reinterpreted, so I1 0xFF becomes -1 and then
        // 4294967295.
        return item.DataType switch
        {
            SecsDataType.U1 => item.Data.Span[0],
            SecsDataType.U2 => BinaryPrimitives.ReadUInt16BigEndian(item.Data.Span),
            SecsDataType.U4 => BinaryPrimitives.ReadUInt32BigEndian(item.Data.Span),
            SecsDataType.I1 => unchecked((uint)(sbyte)item.Data.Span[0]),
            SecsDataType.I2 => unchecked((uint)BinaryPrimitives.ReadInt16BigEndian(item.Data.Span)),
            SecsDataType.I4 => unchecked((uint)BinaryPrimitives.ReadInt32BigEndian(item.Data.Span)),
            _ => throw new InvalidDataException($"不支持的 SECS ID 类型：{item.DataType}。")
        };
    }

    internal static string ReadAscii(SecsItem item)
    {
        if (item.DataType != SecsDataType.Ascii)
        {
            throw new InvalidDataException("SECS 字段必须是 ASCII。");
        }

        return Encoding.ASCII.GetString(item.Data.Span);
    }

    private async Task RunAsync(SecsGemTraceRequest request, CancellationToken ct)
    {
        try
        {
            var sentSamples = 0u;
            while (sentSamples < request.TotalSamples && !ct.IsCancellationRequested)
            {
                // The wait comes before each send, so the first report leaves one period after
                // Start.
                await Task.Delay(request.Period, ct).ConfigureAwait(false);
                // The last group is trimmed to the remaining count, so TotalSamples 10 with a
                // group size of 4 sends groups of 4, 4 and 2.
                var groupSize = Math.Min(request.ReportGroupSize, request.TotalSamples - sentSamples);
                var samples = Enumerable.Range(0, (int)groupSize).Select(_ => CreateTraceSample(request.StatusSvids)).ToArray();
                // Each report is L[U4 TRID, L[samples]] with no reply expected, and each message
                // takes a fresh system-bytes value.
                var message = SecsMessage.Create(_deviceId(), 6, 1, replyExpected: false, systemBytes: _nextSystemBytes(), body: SecsItem.List(SecsItem.U4(request.TraceId), SecsItem.List(samples)));
                await _sendAsync(message, ct).ConfigureAwait(false);
                sentSamples += groupSize;
            }

            _raiseDiagnostic(SecsGemDiagnosticLevel.Information, SecsGemDiagnosticDirection.Connection, "Trace 采样已结束", $"TRID={request.TraceId}, Samples={sentSamples}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this trace's token counts as a normal stop. Any other failure,
            // including an unknown SVID, ends the loop with a warning.
            _raiseDiagnostic(SecsGemDiagnosticLevel.Information, SecsGemDiagnosticDirection.Connection, "Trace 采样已停止", $"TRID={request.TraceId}");
        }
        catch (Exception ex)
        {
            _raiseDiagnostic(SecsGemDiagnosticLevel.Warning, SecsGemDiagnosticDirection.Connection, "Trace 采样发送失败", ex.Message);
        }
    }

    private SecsItem CreateTraceSample(IReadOnlyList<uint> svids)
    {
        var items = svids.Select(svid =>
        {
            // One unknown SVID throws and aborts the whole trace through the catch in RunAsync.
            // Values keep the request's SVID order.
            if (!_variableRegistry.TryGetStatusVariable(svid, out var variable))
            {
                throw new InvalidDataException($"未知 SVID：{svid}");
            }

            return _variableRegistry.GetValue(variable);
        }).ToArray();
        return SecsItem.List(items);
    }

    public void Dispose()
    {
        // The loop is signalled but not awaited, and it ends at its next cancellation check.
        _traceCts?.Cancel();
        _traceCts?.Dispose();
        _traceCts = null;
        _traceTask = null;
    }
}
