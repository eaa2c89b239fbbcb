using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalretec.Bootloader.Model;

namespace Zalretec.IntelHexInterpreter
{
    /// <summary>
    /// An Intel HEX image kept as its record lines, so it travels inside the XML bootloader file.
    /// </summary>
    public class HexFile
    {
        public List<string> Records { get; set; } = new List<string>();

        /// <summary>
        /// One entry per data record at its absolute address, in file order. Extended linear and
        /// extended segment address records move the base, EOF ends the image. A bad checksum or
        /// an unknown record type makes the file corrupted.
        /// </summary>
        public Dictionary<uint, byte[]> ToDictionary()
        {
            Dictionary<uint, byte[]> data = new Dictionary<uint, byte[]>();
            uint baseAddress = 0;

            foreach (string line in this.Records.Select(record => record.Trim()).Where(record => record.Length > 0))
            {
                byte[] record = ParseRecord(line);
                uint address = (uint)((record[1] << 8) | record[2]);
                byte[] payload = record.Skip(4).Take(record[0]).ToArray();

                switch ((IntelCommand)record[3])
                {
                    case IntelCommand.DATA:
                        data.Add(baseAddress + address, payload);
                        break;
                    case IntelCommand.EOF:
                        return data;
                    case IntelCommand.EXT_SEGMENT_ADDR:
                        baseAddress = (uint)((payload[0] << 8) | payload[1]) << 4;
                        break;
                    case IntelCommand.EXTEND_ADDR:
                        baseAddress = (uint)((payload[0] << 8) | payload[1]) << 16;
                        break;
                    case IntelCommand.SEGMENT_ADDR:
                    case IntelCommand.LINEAR_ADDR:
                        // Start addresses: the bootloader always starts the application at the flash start.
                        break;
                    default:
                        throw new BootException(ErrorCode.CorruptedFile, "Unknown record type in line " + line);
                }
            }

            return data;
        }

        /// <summary>
        /// ":LLAAAATT" + data + checksum, as bytes. All bytes of a good record sum to 0 mod 256.
        /// </summary>
        private static byte[] ParseRecord(string line)
        {
            byte[] record;
            try
            {
                record = Enumerable.Range(0, (line.Length - 1) / 2).Select(i => byte.Parse(line.Substring(1 + i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (FormatException ex)
            {
                throw new BootException(ErrorCode.CorruptedFile, "Invalid record " + line, ex);
            }

            if (line[0] != ':' || line.Length % 2 == 0 || record.Length < 5 || record.Length != record[0] + 5 || record.Sum(b => b) % 256 != 0)
                throw new BootException(ErrorCode.CorruptedFile, "Invalid record " + line);

            return record;
        }
    }
}
