// Stand-in for the SECS/GEM library's HSMS connection state; not part of the plug-in.
namespace BRAVANIA.SecsGem.Hsms;

public enum HsmsConnectionState
{
    NotConnected,
    Connecting,
    TcpConnected,
    Selected,
    Disconnecting
}
