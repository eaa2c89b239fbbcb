/*
 * Holds what every device protocol needs and leaves the protocol itself to subclasses through the
 * abstract steps and ProgramFW. The constructor opens nothing; it creates the serial port object
 * and parses the file's Intel HEX image into a dictionary of address and bytes. A subclass is
 * expected to feed the support firmware's "RI" reply to ParseHWDesignation before calling
 * CheckCompatibility, because the compared IDs stay 0 until that parse. Every failure in the
 * helpers is first written through Core.WriteErrorToFile and then thrown as a BootException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Zalretec.Bootloader.Model;
using Zalretec.IntelHexInterpreter;
using Zalretec.Windows.ProgressWindowProject;

namespace Zalretec.Bootloader.Logic
{
    /// <summary>
    /// What every bootloader shares: the port, the loaded file and the hardware the support
    /// firmware reports. The subclass speaks the device's own protocol.
    /// </summary>
    public abstract class Bootloader : IBootloader
    {
        /// <summary>
        /// Built in the constructor with no parity and 8 data bits; the SerialPort constructor does
        /// not open the port.
        /// </summary>
        protected SerialPort _Port;

        protected ZalretecBootloaderInfo _BootloaderInfo;

        /// <summary>
        /// Keyed by the absolute start address of each data record; empty when the file has no HEX
        /// image, such as a file that only sets EEPROM values.
        /// </summary>
        protected Dictionary<uint, byte[]> _FirmwareDictionary;

        /// <summary>
        /// This and the next two fields are set only by ParseHWDesignation and read only by
        /// CheckCompatibility.
        /// </summary>
        private int _RevisionID;

        private int _HardwareID;

        private int _HardwareIndex;

        protected Bootloader(ZalretecBootloaderInfo info, string comPort, int baudRate)
        {
            this._BootloaderInfo = info;
            this.ComPort = comPort;
            this.Baudrate = baudRate;
            this._Port = new SerialPort(comPort, baudRate, Parity.None, 8);
            try
            {
                // A null HexFile gives an empty dictionary. A bad record makes ToDictionary throw,
                // which is logged and rethrown, so no bootloader object is created.
                this._FirmwareDictionary = info.HexFile?.ToDictionary() ?? new Dictionary<uint, byte[]>();
            }
            catch (BootException ex)
            {
                Core.WriteErrorToFile(ex.Message, ex.ErrorCode);
                throw;
            }
        }

        public string ComPort { get; set; }

        public int Baudrate { get; set; }

        public bool IgnoreHardware { get; set; }

        public bool SuppressReset { get; set; }

        public ErrorCode ReturnCode { get; protected set; } = ErrorCode.UnknownError;

        public string ErrorMessage { get; protected set; } = string.Empty;

        public ushort ProcessorID { get; protected set; }

        public string Version { get; protected set; }

        protected abstract void UpdateID();

        protected abstract void CustomWriteMemory(Dictionary<uint, byte[]> firmware, IProgress<ProgressReport> progress = null, int startPercentage = 0, int rangePercentage = 100);

        protected abstract void RequestHardwareDesignation();

        protected abstract void StartApplication();

        protected abstract void RestartApplication();

        public abstract void ProgramFW(string filePath, IProgress<ProgressReport> progress);

        /// <summary>
        /// The support firmware's replies end in the two's complement of their byte sum, so a good
        /// frame sums to 0 mod 256.
        /// </summary>
        protected void CheckChecksum(byte[] frame)
        {
            // Sum over bytes yields an int, so the modulo sees the full total; e.g. data bytes
            // summing to 0x2A8 need the checksum 0x58 to reach 0x300.
            if (frame.Sum(b => b) % 256 != 0)
            {
                Core.WriteErrorToFile("Invalid checksum", ErrorCode.ComError);
                throw new BootException(ErrorCode.ComError, "Invalid checksum.");
            }
        }

        /// <summary>
        /// The "RI" reply is 'R', 'I', CR, 20 ASCII characters and the checksum. The characters hold
        /// the processor ID and the revision ID in hex, the hardware ID and index in decimal.
        /// </summary>
        protected void ParseHWDesignation(byte[] rx)
        {
            // Takes bytes 3 to 22 and splits on spaces, dropping empty entries, so padding of any
            // width passes; "0440 1001 7 2" gives processor 0x440, revision 0x1001, hardware 7,
            // index 2. A reply shorter than 23 bytes makes GetString throw.
            string[] fields = Encoding.ASCII.GetString(rx, 3, 20).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            ushort processorID;

            // HexNumber accepts no "0x" prefix and None accepts no sign or spaces. The fields are
            // parsed in order, so a failure can leave earlier ID fields already overwritten when
            // the exception is thrown.
            if (fields.Length != 4 ||
                !ushort.TryParse(fields[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out processorID) ||
                !int.TryParse(fields[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out this._RevisionID) ||
                !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out this._HardwareID) ||
                !int.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out this._HardwareIndex))
            {
                Core.WriteErrorToFile("Invalid hardware designation", ErrorCode.ComError);
                throw new BootException(ErrorCode.ComError, "Invalid hardware designation.");
            }

            // The public ProcessorID changes only after all four fields have parsed.
            this.ProcessorID = processorID;
        }

        protected void CheckCompatibility(bool ignoreHardware)
        {
            ProcessorInfo processor = this._BootloaderInfo.System.ProcessorInformation;
            HWInfo hardware = this._BootloaderInfo.System.HardwareInformation;

            // A processor ID of 0 in the file matches any processor. IgnoreHardware skips the
            // revision check but never the processor check, and this check runs first, so a wrong
            // processor reports WrongCPU even when the hardware also differs; e.g. MinRevId 0x1000
            // against revision 0x0FFF fails here.
            if ((processor.ProcessorID != 0 && processor.ProcessorID != this.ProcessorID) ||
                (!ignoreHardware && this._RevisionID < processor.MinRevId))
            {
                Core.WriteErrorToFile($"(ProcID {ProcessorID}) Firmware not suitable for this processor", ErrorCode.WrongCPU);
                throw new BootException(ErrorCode.WrongCPU, "Firmware not suitable for this processor.");
            }

            // The index range is inclusive: with limits 1 to 3, index 3 passes and index 4 gives
            // WrongHardware.
            if (!ignoreHardware &&
                (this._HardwareID != hardware.HardwareID || this._HardwareIndex < hardware.MinHardwareIndex || this._HardwareIndex > hardware.MaxHardwareIndex))
            {
                Core.WriteErrorToFile($"(HardwareID {this._HardwareID}, index {this._HardwareIndex}) Firmware not suitable for this hardware", ErrorCode.WrongHardware);
                throw new BootException(ErrorCode.WrongHardware, "Firmware not suitable for this hardware.");
            }
        }

        /// <summary>
        /// The support firmware ships as an Intel HEX file embedded in this assembly.
        /// </summary>
        protected Dictionary<uint, byte[]> LoadSupportFirmware()
        {
            // The name must match the embedded resource's full name exactly;
            // GetManifestResourceStream gives null for an unknown name, and StreamReader then
            // throws.
            using (Stream stream = typeof(Bootloader).Assembly.GetManifestResourceStream("Zalretec.Bootloader.Logic.SupportFirmware.hex"))
            using (StreamReader reader = new StreamReader(stream))
            {
                // Splitting on '\n' leaves a '\r' on CRLF lines; ToDictionary trims every record
                // and skips empty ones, so either line ending and a trailing newline both work.
                return new HexFile() { Records = reader.ReadToEnd().Split('\n').ToList() }.ToDictionary();
            }
        }
    }
}
