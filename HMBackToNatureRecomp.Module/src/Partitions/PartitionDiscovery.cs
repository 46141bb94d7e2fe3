
/*
 * Two settings enums for endianness and offset unit, each with Auto as its zero default.
 */
namespace HMBackToNatureRecomp.Module.Partitions;

public enum AFileEndianness
{
    Auto = 0,
    LittleEndian,
    BigEndian
}

public enum AFileOffsetUnit
{
    Auto = 0,
    Bytes,
    Sectors
}
