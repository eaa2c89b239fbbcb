namespace Zalretec.Bootloader.Model
{
    /// <summary>
    /// STR_X is the only text type; DataRec treats every other type as a number.
    /// </summary>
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
        UI_32e = 10,
        INT8 = SI_8,
        UINT8 = UI_8,
        INT16 = SI_16,
        UINT16 = UI_16,
        INT32 = SI_32,
        UINT32 = UI_32,
        STRING = STR_X,
        INT16_SWAPPED = SI_16e,
        UINT16_SWAPPED = UI_16e,
        INT32_SWAPPED = SI_32e,
        UINT32_SWAPPED = UI_32e
    }
}
