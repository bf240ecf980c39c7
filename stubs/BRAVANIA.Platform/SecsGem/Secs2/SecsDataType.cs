// Stand-in for the SECS/GEM library's SECS-II data types; not part of the plug-in.
namespace BRAVANIA.SecsGem.Secs2;

/// <summary>SEMI E5 item format codes (the upper six bits of the format byte).</summary>
public enum SecsDataType : byte
{
    List = 0x00,
    Binary = 0x08,
    Boolean = 0x09,
    Ascii = 0x10,
    I8 = 0x18,
    I1 = 0x19,
    I2 = 0x1A,
    I4 = 0x1C,
    F8 = 0x20,
    F4 = 0x24,
    U8 = 0x28,
    U1 = 0x29,
    U2 = 0x2A,
    U4 = 0x2C
}
