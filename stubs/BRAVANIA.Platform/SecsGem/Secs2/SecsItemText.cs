// Stand-in for the SECS/GEM library's text form of SECS-II items; not part of the plug-in.
using System.Globalization;

namespace BRAVANIA.SecsGem.Secs2;

/// <summary>
/// Text bodies: one item a line as <c>TYPE:value</c> (<c>A:READY</c>, <c>U4:5</c>, <c>B:1</c>,
/// <c>BOOLEAN:true</c>; numeric types take several values separated by spaces); a line <c>L</c>
/// opens a list holding the following lines indented deeper than it.
/// </summary>
public static class SecsItemText
{
    /// <summary>Parses a body: null for blank text, the item for one top-level line, else a list of the top-level items.</summary>
    public static SecsItem? Parse(string? text)
    {
        var items = ParseItems(text);
        return items.Count switch
        {
            0 => null,
            1 => items[0],
            _ => SecsItem.List(items)
        };
    }

    /// <summary>Parses every top-level item of the text, in order.</summary>
    public static IReadOnlyList<SecsItem> ParseItems(string? text)
    {
        var lines = (text ?? string.Empty)
            .Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => (Indent: Indent(line), Text: line.Trim()))
            .ToList();
        var index = 0;
        var items = new List<SecsItem>();
        while (index < lines.Count)
            items.Add(ParseLine(lines, ref index));
        return items;
    }

    /// <summary>Builds one value item from a type name (A, B, BOOLEAN, U1..U8, I1..I8, F4, F8) and its value text.</summary>
    public static SecsItem CreateItem(string type, string? value)
    {
        var name = (type ?? string.Empty).Trim().ToUpperInvariant();
        var raw = value ?? string.Empty;
        if (name is "A" or "ASCII")
            return SecsItem.Ascii(Unquote(raw));
        var parts = raw.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries);
        return name switch
        {
            "B" or "BINARY" => SecsItem.Binary(parts.Select(ParseByte).ToArray()),
            "BOOLEAN" or "BOOL" => SecsItem.Boolean(parts.Select(ParseBool).ToArray()),
            "U1" => SecsItem.U1(parts.Select(p => byte.Parse(p, CultureInfo.InvariantCulture)).ToArray()),
            "U2" => SecsItem.U2(parts.Select(p => ushort.Parse(p, CultureInfo.InvariantCulture)).ToArray()),
            "U4" => SecsItem.U4(parts.Select(p => uint.Parse(p, CultureInfo.InvariantCulture)).ToArray()),
            "U8" => SecsItem.U8(parts.Select(p => ulong.Parse(p, CultureInfo.InvariantCulture)).ToArray()),
            "I1" => SecsItem.I1(parts.Select(p => sbyte.Parse(p, CultureInfo.InvariantCulture)).ToArray()),
            "I2" => SecsItem.I2(parts.Select(p => short.Parse(p, CultureInfo.InvariantCulture)).ToArray()),
            "I4" => SecsItem.I4(parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray()),
            "I8" => SecsItem.I8(parts.Select(p => long.Parse(p, CultureInfo.InvariantCulture)).ToArray()),
            "F4" => SecsItem.F4(parts.Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray()),
            "F8" => SecsItem.F8(parts.Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray()),
            _ => throw new FormatException($"Unknown SECS-II item type '{type}'.")
        };
    }

    private static SecsItem ParseLine(List<(int Indent, string Text)> lines, ref int index)
    {
        var (indent, text) = lines[index++];
        var colon = text.IndexOf(':');
        var type = colon < 0 ? text : text[..colon];
        if (string.Equals(type.Trim(), "L", StringComparison.OrdinalIgnoreCase))
        {
            var children = new List<SecsItem>();
            while (index < lines.Count && lines[index].Indent > indent)
                children.Add(ParseLine(lines, ref index));
            return SecsItem.List(children);
        }

        if (colon < 0)
            throw new FormatException($"SECS-II text line '{text}' is not TYPE:value.");
        return CreateItem(type, text[(colon + 1)..]);
    }

    private static int Indent(string line)
    {
        var count = 0;
        foreach (var c in line)
        {
            if (c == ' ') count++;
            else if (c == '\t') count += 4;
            else break;
        }
        return count;
    }

    private static string Unquote(string value)
        => value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;

    private static byte ParseByte(string text)
        => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? byte.Parse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : byte.Parse(text, CultureInfo.InvariantCulture);

    private static bool ParseBool(string text) => text.ToUpperInvariant() switch
    {
        "TRUE" or "T" or "1" => true,
        "FALSE" or "F" or "0" => false,
        _ => throw new FormatException($"'{text}' is not a BOOLEAN value.")
    };
}
