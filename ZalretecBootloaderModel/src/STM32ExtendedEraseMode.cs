/*
 * Two-byte codes that are sent with EXT_ERASE to erase all of flash or a single bank.
 */
namespace Zalretec.Bootloader.Model
{
    public enum STM32ExtendedEraseMode
    {
        GLOBAL = 0xFFFF,

        BANK1 = 0xFFFE,

        BANK2 = 0xFFFD
    }
}
