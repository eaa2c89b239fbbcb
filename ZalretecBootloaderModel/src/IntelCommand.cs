/*
 * Record-type bytes for lines of an Intel HEX file, plus the value 0xFF, which is named UNKNOWN.
 */
namespace Zalretec.Bootloader.Model
{
    public enum IntelCommand : byte
    {
        UNKNOWN = 0xFF,

        DATA = 0x00,

        EOF = 0x01,

        EXT_SEGMENT_ADDR = 0x02,

        SEGMENT_ADDR = 0x03,

        EXTEND_ADDR = 0x04,

        LINEAR_ADDR = 0x05,

        DATA_LOOP = 0x10
    }
}
