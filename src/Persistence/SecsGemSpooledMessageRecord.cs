/*
 * Converts a SecsMessage to a flat serializable record and back. Header fields are copied as they
 * are, and the body is encoded with SecsItemCodec and stored as Base64, with a null body staying
 * null. The creation time and the spool reason are kept for persistence only and are not part of
 * the rebuilt message.
 */
using BRAVANIA.SecsGem.Secs2;

namespace Plugin.Automation.SecsGem.Persistence;

public sealed class SecsGemSpooledMessageRecord
{
    public ushort DeviceId { get; set; }
    public byte Stream { get; set; }
    public byte Function { get; set; }
    public bool WaitBit { get; set; }
    public uint SystemBytes { get; set; }
    public string? BodyBase64 { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Reason { get; set; } = string.Empty;

    public static SecsGemSpooledMessageRecord FromMessage(SecsMessage message,DateTime createdAt,string reason) =>new()
    {
        DeviceId=message.DeviceId,
        Stream=message.Stream,
        Function=message.Function,
        WaitBit=message.WaitBit,
        SystemBytes=message.SystemBytes,
        BodyBase64=message.Body is null?null:Convert.ToBase64String(SecsItemCodec.Encode(message.Body)),
        CreatedAt=createdAt,
        Reason=reason
    };

    public SecsMessage ToMessage()
    {
        // Convert.FromBase64String throws FormatException on malformed text, and the spool restore
        // catches that and skips the record.
        var body=BodyBase64 is null?null:SecsItemCodec.Decode(Convert.FromBase64String(BodyBase64));
        return SecsMessage.Create(DeviceId,Stream,Function,WaitBit,SystemBytes,body);
    }
}
