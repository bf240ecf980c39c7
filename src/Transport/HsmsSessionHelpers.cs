/*
 * Shared helpers for the HSMS session. They build log strings for headers and messages, choose the
 * address a passive listener binds to, and copy connection settings into a SecsGemOptions
 * snapshot. They also wrap connection failures in an InvalidOperationException whose message names
 * the mode, endpoint, DeviceId and a cause chosen by exception type.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using BRAVANIA.SecsGem.Gem.Abstractions;
using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Secs2;

namespace Plugin.Automation.SecsGem.Transport;

internal static class HsmsSessionHelpers
{
    public static string FormatHsmsHeader(string direction, SecsHeader header)
    {
        // The header is serialised into a stack buffer of SecsHeader.Length bytes and printed as
        // space-separated two-digit hex. For example, direction RX with leading bytes 0x00 0x0A
        // gives a string starting "RX 00 0A".
        Span<byte> buffer = stackalloc byte[SecsHeader.Length];
        header.WriteTo(buffer);
        return $"{direction} {string.Join(' ', buffer.ToArray().Select(value => value.ToString("X2", CultureInfo.InvariantCulture)))}";
    }

    public static string FormatSecsMessageSummary(string direction, SecsHeader header)
        => $"{direction} S{header.Stream}F{header.Function} SystemBytes={header.SystemBytes}";

    public static IPAddress ResolvePassiveListenAddress(string host)
    {
        // Empty text, localhost and the IPv4 loopback text all bind to every interface rather than
        // to loopback only.
        if (string.IsNullOrWhiteSpace(host) || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || string.Equals(host, IPAddress.Loopback.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return IPAddress.Any;
        }

        // Host names other than localhost fail TryParse and also fall back to IPAddress.Any.
        if (!IPAddress.TryParse(host, out var address) || IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any))
        {
            return IPAddress.Any;
        }

        // A literal address is used only when it is one of this machine's own addresses; any other
        // address ends at IPAddress.Any below.
        foreach (var localAddress in Dns.GetHostAddresses(Dns.GetHostName()))
        {
            if (address.Equals(localAddress))
            {
                return address;
            }
        }

        return IPAddress.Any;
    }

    public static SecsGemOptions CreateLegacyOptionsSnapshot(SecsGemConnectionOptions connection)
        => new()
        {
            IsActive = connection.IsActive,
            Host = connection.Host,
            Port = connection.Port,
            DeviceId = connection.DeviceId,
            InitialControlMode = connection.InitialControlMode,
            ConnectTimeout = connection.ConnectTimeout,
            T3 = connection.T3,
            T5 = connection.T5,
            T6 = connection.T6,
            T7 = connection.T7,
            T8 = connection.T8,
            EstablishCommunicationsTimeout = connection.EstablishCommunicationsTimeout,
            AutoReconnect = connection.AutoReconnect,
            LinktestInterval = connection.LinktestInterval,
            MaxFrameLength = connection.MaxFrameLength,
            AutoEnable = connection.AutoEnable,
            AutoAddId = connection.AutoAddId
        };

    /// <summary>
    /// The with expression returns a new record carrying the same member values.
    /// </summary>
    public static SecsGemOptions CreateLegacyOptionsSnapshot(SecsGemOptions options)
        => options with { };

    public static InvalidOperationException CreateConnectionException(SecsGemOptions options, Exception innerException)
    {
        var mode = options.IsActive ? "Active" : "Passive";
        var endpoint = $"{options.Host}:{options.Port}";
        // The when arm must stay before the plain OperationCanceledException arm. Active mode
        // reports the T6 wait for Select.rsp and Passive mode the T7 wait for Select.req, with
        // seconds formatted by 0.###, so 2.5 s prints 2.5 and 10 s prints 10.
        var reason = innerException switch
        {
            OperationCanceledException when options.IsActive => $"等待 HSMS Active Select.rsp 超时（T6={options.T6.TotalSeconds:0.###} 秒）。",
            OperationCanceledException => $"等待 HSMS Passive Select.req 超时（T7={options.T7.TotalSeconds:0.###} 秒）。",
            SocketException socketException => $"TCP 连接失败：{socketException.Message}",
            IOException ioException => $"网络读写失败：{ioException.Message}",
            InvalidDataException invalidDataException => $"HSMS 报文格式错误：{invalidDataException.Message}",
            _ => innerException.Message
        };

        return new InvalidOperationException(
            $"SECS/GEM 连接失败，模式 {mode}，地址 {endpoint}，DeviceId {options.DeviceId}。{reason}",
            innerException);
    }
}
