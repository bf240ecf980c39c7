// Stand-in for the SECS/GEM library's SECS message; not part of the plug-in.
namespace BRAVANIA.SecsGem.Secs2;

public sealed class SecsMessage
{
    private SecsMessage(ushort deviceId, byte stream, byte function, bool waitBit, uint systemBytes, SecsItem? body)
    {
        DeviceId = deviceId;
        Stream = stream;
        Function = function;
        WaitBit = waitBit;
        SystemBytes = systemBytes;
        Body = body;
    }

    public ushort DeviceId { get; }
    public byte Stream { get; }
    public byte Function { get; }
    public bool WaitBit { get; }
    public uint SystemBytes { get; }
    public SecsItem? Body { get; }

    public static SecsMessage Create(ushort deviceId, byte stream, byte function, bool replyExpected, uint systemBytes, SecsItem? body)
        => new(deviceId, stream, function, replyExpected, systemBytes, body);

    public static SecsMessage FromFrame(HsmsFrame frame)
        => new(frame.Header.DeviceId, frame.Header.Stream, frame.Header.Function, frame.Header.WaitBit, frame.Header.SystemBytes, frame.Body);
}
