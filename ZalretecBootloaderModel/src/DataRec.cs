/*
 * Holds one EEPROM entry's address, description, type and value, and converts the value between
 * text and a number according to DataType. STR_X entries keep their text as given, while every
 * other type stores a number and remembers whether it was written as hex. DataType has to be set
 * before ValueString, because both the getter and the setter branch on it.
 */
using System;

namespace Zalretec.Bootloader.Model
{
    public class DataRec
    {
        private string _ValueString;

        private bool _IsHex;

        public uint Address { get; set; }

        public string Description { get; set; }

        public DataTypesEeprom DataType { get; set; }

        public Int64? Value { get; set; }

        public string ValueString
        {
            get
            {
                if (DataType == DataTypesEeprom.STR_X)
                {
                    return _ValueString;
                }
                else
                {
                    // The hex flag comes from the last ValueString assignment, so text read back
                    // keeps the base it was written in.
                    if (_IsHex)
                    {
                        return "0x" + Value.Value.ToString("X");
                    }
                    else
                    {
                        return Value.ToString();
                    }
                }
            }
            set
            {
                if (DataType == DataTypesEeprom.STR_X)
                {
                    _ValueString = value;
                }
                else
                {
                    // Plain decimal text such as "42" is read here and shown as decimal again.
                    if (Int64.TryParse(value, out Int64 valueInt))
                    {
                        _IsHex = false;
                        Value = valueInt;
                    }
                    else
                    {
                        _IsHex = true;
                        // Any other text is split on x or X and the second piece is read as hex,
                        // so "0x1F" stores 31 and reads back as "0x1F".
                        Value = Int64.Parse(value.Split('x', 'X')[1], System.Globalization.NumberStyles.HexNumber);
                    }
                }
            }
        }
    }
}
