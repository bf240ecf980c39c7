// Stand-in for the SECS/GEM library's SECS-II item; not part of the plug-in.
using System.Buffers.Binary;
using System.Text;

namespace BRAVANIA.SecsGem.Secs2;

/// <summary>One SECS-II item: a list of items or a value array stored as big-endian bytes.</summary>
public sealed class SecsItem
{
    private SecsItem(SecsDataType dataType, IReadOnlyList<SecsItem> items, ReadOnlyMemory<byte> data)
    {
        DataType = dataType;
        Items = items;
        Data = data;
    }

    public SecsDataType DataType { get; }
    public bool IsList => DataType == SecsDataType.List;
    public IReadOnlyList<SecsItem> Items { get; }
    public ReadOnlyMemory<byte> Data { get; }

    public static SecsItem List(params SecsItem[] items) => new(SecsDataType.List, items.ToArray(), ReadOnlyMemory<byte>.Empty);
    public static SecsItem List(IEnumerable<SecsItem> items) => new(SecsDataType.List, items.ToArray(), ReadOnlyMemory<byte>.Empty);

    /// <summary>A value item from raw big-endian bytes (used by the decoder).</summary>
    public static SecsItem FromData(SecsDataType dataType, ReadOnlyMemory<byte> data)
    {
        if (dataType == SecsDataType.List)
            throw new ArgumentException("A list has no data bytes.", nameof(dataType));
        if (data.Length % ElementSize(dataType) != 0)
            throw new InvalidDataException($"{dataType} data length {data.Length} is not a multiple of {ElementSize(dataType)}.");
        return new SecsItem(dataType, [], data);
    }

    public static SecsItem Binary(params byte[] values) => FromData(SecsDataType.Binary, values.ToArray());
    public static SecsItem Boolean(params bool[] values) => FromData(SecsDataType.Boolean, values.Select(v => v ? (byte)1 : (byte)0).ToArray());
    public static SecsItem Ascii(string text) => FromData(SecsDataType.Ascii, Encoding.ASCII.GetBytes(text ?? string.Empty));
    public static SecsItem U1(params byte[] values) => FromData(SecsDataType.U1, values.ToArray());
    public static SecsItem U2(params ushort[] values) => Build(SecsDataType.U2, values, 2, (s, v) => BinaryPrimitives.WriteUInt16BigEndian(s, v));
    public static SecsItem U4(params uint[] values) => Build(SecsDataType.U4, values, 4, (s, v) => BinaryPrimitives.WriteUInt32BigEndian(s, v));
    public static SecsItem U8(params ulong[] values) => Build(SecsDataType.U8, values, 8, (s, v) => BinaryPrimitives.WriteUInt64BigEndian(s, v));
    public static SecsItem I1(params sbyte[] values) => FromData(SecsDataType.I1, values.Select(v => unchecked((byte)v)).ToArray());
    public static SecsItem I2(params short[] values) => Build(SecsDataType.I2, values, 2, (s, v) => BinaryPrimitives.WriteInt16BigEndian(s, v));
    public static SecsItem I4(params int[] values) => Build(SecsDataType.I4, values, 4, (s, v) => BinaryPrimitives.WriteInt32BigEndian(s, v));
    public static SecsItem I8(params long[] values) => Build(SecsDataType.I8, values, 8, (s, v) => BinaryPrimitives.WriteInt64BigEndian(s, v));
    public static SecsItem F4(params float[] values) => Build(SecsDataType.F4, values, 4, (s, v) => BinaryPrimitives.WriteSingleBigEndian(s, v));
    public static SecsItem F8(params double[] values) => Build(SecsDataType.F8, values, 8, (s, v) => BinaryPrimitives.WriteDoubleBigEndian(s, v));

    /// <summary>The ASCII text of an ASCII item; empty for other types.</summary>
    public string GetString() => DataType == SecsDataType.Ascii ? Encoding.ASCII.GetString(Data.Span) : string.Empty;

    /// <summary>The value elements widened to decimal-free objects (bool, long, ulong, double, byte); empty for a list or ASCII.</summary>
    public IReadOnlyList<object> GetValues()
    {
        var span = Data.Span;
        var size = ElementSize(DataType);
        var values = new List<object>();
        if (IsList || DataType == SecsDataType.Ascii)
            return values;
        for (var i = 0; i + size <= span.Length; i += size)
        {
            var e = span.Slice(i, size);
            values.Add(DataType switch
            {
                SecsDataType.Binary => e[0],
                SecsDataType.Boolean => e[0] != 0,
                SecsDataType.U1 => (ulong)e[0],
                SecsDataType.U2 => (ulong)BinaryPrimitives.ReadUInt16BigEndian(e),
                SecsDataType.U4 => (ulong)BinaryPrimitives.ReadUInt32BigEndian(e),
                SecsDataType.U8 => BinaryPrimitives.ReadUInt64BigEndian(e),
                SecsDataType.I1 => (long)unchecked((sbyte)e[0]),
                SecsDataType.I2 => (long)BinaryPrimitives.ReadInt16BigEndian(e),
                SecsDataType.I4 => (long)BinaryPrimitives.ReadInt32BigEndian(e),
                SecsDataType.I8 => BinaryPrimitives.ReadInt64BigEndian(e),
                SecsDataType.F4 => (double)BinaryPrimitives.ReadSingleBigEndian(e),
                _ => (object)BinaryPrimitives.ReadDoubleBigEndian(e)
            });
        }
        return values;
    }

    public static int ElementSize(SecsDataType dataType) => dataType switch
    {
        SecsDataType.U2 or SecsDataType.I2 => 2,
        SecsDataType.U4 or SecsDataType.I4 or SecsDataType.F4 => 4,
        SecsDataType.U8 or SecsDataType.I8 or SecsDataType.F8 => 8,
        _ => 1
    };

    private static SecsItem Build<T>(SecsDataType dataType, T[] values, int size, Action<Span<byte>, T> write)
    {
        var data = new byte[values.Length * size];
        for (var i = 0; i < values.Length; i++)
            write(data.AsSpan(i * size, size), values[i]);
        return new SecsItem(dataType, [], data);
    }
}
