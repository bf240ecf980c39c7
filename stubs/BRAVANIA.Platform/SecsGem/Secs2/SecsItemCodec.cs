// Stand-in for the SECS/GEM library's SECS-II codec (SEMI E5 encoding); not part of the plug-in.
namespace BRAVANIA.SecsGem.Secs2;

/// <summary>
/// SEMI E5 item encoding: format byte = format code &lt;&lt; 2 | number of length bytes (1-3), then the
/// big-endian length (byte count for values, item count for lists), then the data.
/// </summary>
public static class SecsItemCodec
{
    private const int MaxLength = 0xFFFFFF;

    public static byte[] Encode(SecsItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var buffer = new List<byte>();
        Write(buffer, item);
        return buffer.ToArray();
    }

    /// <summary>Decodes exactly one item; trailing or missing bytes throw InvalidDataException.</summary>
    public static SecsItem Decode(ReadOnlySpan<byte> bytes)
    {
        var data = bytes.ToArray();
        var offset = 0;
        var item = Read(data, ref offset);
        if (offset != data.Length)
            throw new InvalidDataException($"SECS-II body has {data.Length - offset} trailing bytes.");
        return item;
    }

    private static void Write(List<byte> buffer, SecsItem item)
    {
        var length = item.IsList ? item.Items.Count : item.Data.Length;
        if (length > MaxLength)
            throw new InvalidDataException($"SECS-II item length {length} exceeds 3 length bytes.");
        var lengthBytes = length <= 0xFF ? 1 : length <= 0xFFFF ? 2 : 3;
        buffer.Add((byte)(((byte)item.DataType << 2) | lengthBytes));
        for (var i = lengthBytes - 1; i >= 0; i--)
            buffer.Add((byte)(length >> (8 * i)));
        if (item.IsList)
        {
            foreach (var child in item.Items)
                Write(buffer, child);
        }
        else
        {
            buffer.AddRange(item.Data.Span);
        }
    }

    private static SecsItem Read(byte[] data, ref int offset)
    {
        if (offset >= data.Length)
            throw new InvalidDataException("SECS-II item is truncated: missing format byte.");
        var format = data[offset++];
        var lengthBytes = format & 0x03;
        var code = (byte)(format >> 2);
        if (lengthBytes == 0)
            throw new InvalidDataException($"SECS-II format byte 0x{format:X2} has no length bytes.");
        if (!Enum.IsDefined(typeof(SecsDataType), code))
            throw new InvalidDataException($"Unknown SECS-II format code 0x{code:X2}.");
        if (offset + lengthBytes > data.Length)
            throw new InvalidDataException("SECS-II item is truncated: missing length bytes.");
        var length = 0;
        for (var i = 0; i < lengthBytes; i++)
            length = (length << 8) | data[offset++];

        var dataType = (SecsDataType)code;
        if (dataType == SecsDataType.List)
        {
            var items = new SecsItem[length];
            for (var i = 0; i < length; i++)
                items[i] = Read(data, ref offset);
            return SecsItem.List(items);
        }

        if (offset + length > data.Length)
            throw new InvalidDataException($"SECS-II {dataType} item is truncated: needs {length} bytes.");
        var value = data.AsMemory(offset, length);
        offset += length;
        return SecsItem.FromData(dataType, value);
    }
}
