/*
 * Holds the list of EEPROM records, which starts out empty rather than null.
 */
using System.Collections.Generic;

namespace Zalretec.Bootloader.Model
{
    public class EEpromData
    {
        public List<DataRec> DataRecList { get; set; } = new List<DataRec>();
    }
}
