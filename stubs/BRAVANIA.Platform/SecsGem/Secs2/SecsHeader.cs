// Stand-in for the SECS/GEM library's 10-byte HSMS message header; not part of the plug-in.
using System.Buffers.Binary;

namespace BRAVANIA.SecsGem.Secs2;

/// <summary>
/// HSMS header: bytes 0-1 session id (device id), byte 2 W-bit | stream (data) or header byte 2
/// (control), byte 3 function (data) or status (control), byte 4 PType, byte 5 SType, bytes 6-9
/// system bytes; all big-endian.
/// </summary>
public readonly record struct SecsHeader(
    ushort DeviceId,
    byte Stream,
    byte Function,
    bool WaitBit,
    byte PType,
    HsmsMessageType SType,
    uint SystemBytes)
{
    public const int Length = 10;

    /// <summary>The session id used by HSMS control messages that address no device.</summary>
    public const ushort ControlSessionId = 0xFFFF;

    public bool IsDataMessage => SType == HsmsMessageType.DataMessage;

    /// <summary>Byte 3 of a control message (select status, reject reason).</summary>
    public byte Status => Function;

    public static SecsHeader Data(ushort deviceId, byte stream, byte function, bool waitBit, uint systemBytes)
        => new(deviceId, (byte)(stream & 0x7F), function, waitBit, 0, HsmsMessageType.DataMessage, systemBytes);

    /// <summary>A control message; headerByte2 and status fill bytes 2 and 3.</summary>
    public static SecsHeader Control(HsmsMessageType type, uint systemBytes, ushort sessionId = ControlSessionId, byte headerByte2 = 0, byte status = 0)
        => new(sessionId, headerByte2, status, false, 0, type, systemBytes);

    public void WriteTo(Span<byte> destination)
    {
        if (destination.Length < Length)
            throw new ArgumentException("An HSMS header needs 10 bytes.", nameof(destination));
        BinaryPrimitives.WriteUInt16BigEndian(destination, DeviceId);
        destination[2] = IsDataMessage ? (byte)((WaitBit ? 0x80 : 0) | (Stream & 0x7F)) : Stream;
        destination[3] = Function;
        destination[4] = PType;
        destination[5] = (byte)SType;
        BinaryPrimitives.WriteUInt32BigEndian(destination[6..], SystemBytes);
    }

    public static SecsHeader Read(ReadOnlySpan<byte> source)
    {
        if (source.Length < Length)
            throw new InvalidDataException($"HSMS header needs 10 bytes, got {source.Length}.");
        var sType = (HsmsMessageType)source[5];
        var isData = sType == HsmsMessageType.DataMessage;
        return new SecsHeader(
            BinaryPrimitives.ReadUInt16BigEndian(source),
            isData ? (byte)(source[2] & 0x7F) : source[2],
            source[3],
            isData && (source[2] & 0x80) != 0,
            source[4],
            sType,
            BinaryPrimitives.ReadUInt32BigEndian(source[6..]));
    }
}
