// Stand-in for the SECS/GEM library's HSMS message types (SType values); not part of the plug-in.
namespace BRAVANIA.SecsGem.Secs2;

public enum HsmsMessageType : byte
{
    DataMessage = 0,
    SelectReq = 1,
    SelectRsp = 2,
    DeselectReq = 3,
    DeselectRsp = 4,
    LinktestReq = 5,
    LinktestRsp = 6,
    RejectReq = 7,
    SeparateReq = 9
}
