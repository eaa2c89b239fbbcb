/*
 * Names the EEPROM value types; DataRec keeps STR_X values as text and every other type as a
 * number.
 */
namespace Zalretec.Bootloader.Model
{
    public enum DataTypesEeprom
    {
        SI_8 = 0,
        UI_8 = 1,
        SI_16 = 2,
        UI_16 = 3,
        SI_32 = 4,
        UI_32 = 5,
        STR_X = 6,
        SI_16e = 7,
        UI_16e = 8,
        SI_32e = 9,
        UI_32e = 10
    }
}
