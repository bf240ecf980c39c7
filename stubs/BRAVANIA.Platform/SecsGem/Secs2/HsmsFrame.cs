// Stand-in for the SECS/GEM library's HSMS frame; not part of the plug-in.
using System.Buffers.Binary;

namespace BRAVANIA.SecsGem.Secs2;

/// <summary>One HSMS message: header and optional SECS-II body.</summary>
public sealed record HsmsFrame(SecsHeader Header, SecsItem? Body)
{
    /// <summary>The wire form: 4-byte big-endian length, the 10-byte header, the encoded body.</summary>
    public byte[] ToBytes()
    {
        var body = Body is null ? [] : SecsItemCodec.Encode(Body);
        var bytes = new byte[4 + SecsHeader.Length + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)(SecsHeader.Length + body.Length));
        Header.WriteTo(bytes.AsSpan(4));
        body.CopyTo(bytes, 4 + SecsHeader.Length);
        return bytes;
    }

    /// <summary>Parses a message without its length prefix (header plus body bytes).</summary>
    public static HsmsFrame Parse(ReadOnlySpan<byte> message)
    {
        var header = SecsHeader.Read(message);
        var body = message.Length > SecsHeader.Length ? SecsItemCodec.Decode(message[SecsHeader.Length..]) : null;
        return new HsmsFrame(header, body);
    }
}
