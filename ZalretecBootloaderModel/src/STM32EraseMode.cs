/*
 * Code that is sent with the ERASE command to request a global erase.
 */
namespace Zalretec.Bootloader.Model
{
    public enum STM32EraseMode
    {
        GLOBAL = 0xFF
    }
}
