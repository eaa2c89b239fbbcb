/*
 * Groups what is known about a bootloader file: the parsed hex image, file metadata, the required
 * target processor and hardware, and the EEPROM records. Every nested object except HexFile is
 * created when its owner is constructed, so callers can fill in fields directly without null
 * checks.
 */
using Zalretec.IntelHexInterpreter;
using System;

namespace Zalretec.Bootloader.Model
{
    public class ZalretecBootloaderInfo
    {
        /// <summary>
        /// Stays null until a parsed file is assigned.
        /// </summary>
        public HexFile HexFile { get; set; }

        public BlFileInfo Info { get; set; } = new BlFileInfo();

        public TargetSystem System { get; set; } = new TargetSystem();

        public EEpromData EEprom { get; set; } = new EEpromData();
    }

    public class BlFileInfo 
    {
        public string Device { get; set; }

        public string Author { get; set; }

        public DateTime Date { get; set; }
    }

    public class ProcessorInfo
    {
        public int ProcessorID { get; set; }

        public int MinRevId { get; set; }

        /// <summary>
        /// Protection levels are stored as plain integers, and no range is checked here.
        /// </summary>
        public int ReadProtectionLevel { get; set; }
        public int WriteProtectionLevel { get; set; }
    }

    public class HWInfo
    {
        public int HardwareID { get; set; }

        public int MinHardwareIndex { get; set; }

        public int MaxHardwareIndex { get; set; }
    }

    public class TargetSystem 
    {
        public ProcessorInfo ProcessorInformation { get; set; } = new ProcessorInfo();

        public HWInfo HardwareInformation { get; set; } = new HWInfo();
    }
}
