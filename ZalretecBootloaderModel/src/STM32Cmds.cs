/*
 * Command codes for the STM32 built-in serial bootloader, which replies to them with the values in
 * STM32Resps.
 */
namespace Zalretec.Bootloader.Model
{
    public enum STM32Cmds
    {
        INIT = 0x7F,

        GET = 0x00,

        GET_PROT = 0x01,

        GET_ID = 0x02,

        READ = 0x11,

        GO = 0x21,

        WRITE = 0x31,

        ERASE = 0x43,

        EXT_ERASE = 0x44,

        WR_PROTECT = 0x63,

        WR_UNPROTECT = 0x73,

        RD_PROTECT = 0x82,

        RD_UNPROTECT = 0x92
    }
}
