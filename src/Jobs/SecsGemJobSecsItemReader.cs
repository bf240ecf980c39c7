/*
 * Decodes single SECS-II items into the plain values job messages need: ASCII text, a non-negative
 * integer and a boolean. TryReadUnsigned reads only the first element, big-endian, and refuses
 * lists, empty data, negative signed values and other types. FormatValue tries ASCII first, then
 * that integer, then a hyphenated hex dump.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using BRAVANIA.SecsGem.Secs2;

namespace Plugin.Automation.SecsGem.Jobs;

/// <summary>把 SECS-II item 读成 job 模型的元素类型，不消费 SML 文本。</summary>
internal static class SecsGemJobSecsItemReader
{
    /// <summary>读 ASCII 文本；非 ASCII 类型返回空串。</summary>
    public static string ReadAscii(SecsItem item)
        => item.DataType == SecsDataType.Ascii ? Encoding.ASCII.GetString(item.Data.Span) : string.Empty;

    /// <summary>按 SECS-II 基础量语义读无符号整数（B/U1/U2/U4，符号值要求非负）。</summary>
    public static bool TryReadUnsigned(SecsItem item, out uint value)
    {
        value = 0;
        // Lists and zero-length items fail before any byte is read.
        if (item.IsList || item.Data.Length == 0)
            return false;

        var span = item.Data.Span;
        switch (item.DataType)
        {
            case SecsDataType.Binary:
            case SecsDataType.U1:
                // Only the first byte counts, so a two-element U1 array 0x05 0x07 yields 5.
                value = span[0];
                return true;
            case SecsDataType.U2:
                // Example: the bytes 0x01 0x02 give 258.
                value = BinaryPrimitives.ReadUInt16BigEndian(span);
                return true;
            case SecsDataType.U4:
                value = BinaryPrimitives.ReadUInt32BigEndian(span);
                return true;
            case SecsDataType.I1:
            {
                // Example: byte 0x80 reads as -128 and is rejected, while 0x7F gives 127.
                var signed = unchecked((sbyte)span[0]);
                if (signed < 0)
                    return false;
                value = (uint)signed;
                return true;
            }
            case SecsDataType.I2:
            {
                var signed = BinaryPrimitives.ReadInt16BigEndian(span);
                if (signed < 0)
                    return false;
                value = (uint)signed;
                return true;
            }
            case SecsDataType.I4:
            {
                var signed = BinaryPrimitives.ReadInt32BigEndian(span);
                if (signed < 0)
                    return false;
                value = (uint)signed;
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>读 Boolean（单字节）。</summary>
    public static bool ReadBoolean(SecsItem item)
        => item.DataType == SecsDataType.Boolean && item.Data.Length > 0 && item.Data.Span[0] != 0;

    /// <summary>把任意 item 格式化成日志/事件里可读的文本值。</summary>
    public static string FormatValue(SecsItem item)
    {
        if (item.DataType == SecsDataType.Ascii)
            return ReadAscii(item);
        if (TryReadUnsigned(item, out var unsigned))
            return unsigned.ToString(CultureInfo.InvariantCulture);

        // Negative integers and other types, such as a Boolean true stored as 0x01, land here and
        // print as "01"; empty data gives an empty string.
        return item.Data.Length > 0 ? BitConverter.ToString(item.Data.ToArray()) : string.Empty;
    }
}
