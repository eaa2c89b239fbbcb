/*
 * Each test runs Core.Program once or more with Core's static settings set through Run, on a
 * bootloader file written into a per-test temporary folder, against a device served on a
 * pseudo-terminal. It then checks Core.ReturnCode and the device's flash, EEPROM, command log or
 * restart count. Info builds a file whose limits match the device's defaults, so a test changes
 * one side to reach each failure. Firmware and Record build the Intel HEX lines that
 * HexFile.ToDictionary parses. Core keeps static state and one test changes the working directory,
 * so tests must not run in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Xunit;
using Zalretec.Bootloader.Logic;
using Zalretec.Bootloader.Model;
using Zalretec.Bootloader.Stubs;
using Zalretec.IntelHexInterpreter;
using Zalretec.Windows.ProgressWindowProject;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalretec.Bootloader.Tests
{
    /// <summary>
    /// One test for each use of KMBootTool: Core.Program with Core's settings as KMBootTool sets
    /// them, on a file the test writes, against the device stand-in.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Three 16-byte HEX records' worth of data; i * 7 wraps at 256, so neighbouring bytes
        /// differ and a shifted or missing byte shows up.
        /// </summary>
        private static readonly byte[] Application = Enumerable.Range(0, 48).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, deleted
        /// with its files in Dispose.
        /// </summary>
        private readonly string _Folder = Directory.CreateTempSubdirectory("kmboot").FullName;

        public void Dispose()
        {
            Directory.Delete(this._Folder, true);
        }

        [Fact]
        public void XmlFileOntoDeviceInItsBootloader()
        {
            // The device starts in its bootloader, not in the support firmware. Core reads any
            // extension other than .hex as XML, so .xml works like .kfw.
            using (var device = new Stm32DeviceStandIn())
            {
                ZalretecBootloaderInfo info = Info(Firmware(0x0800_0000, Application), Eeprom());
                Assert.Equal(ErrorCode.OK, Run(device, this.Write(".xml", info)));

                // Flash is a SortedDictionary, so Values come in address order; equality plus the
                // first key shows all 48 bytes landed contiguously from 0x08000000.
                Assert.Equal(Application, device.Flash.Values.ToArray());
                Assert.Equal(0x0800_0000u, device.Flash.Keys.First());
                // The bytes follow Eeprom(): 200 at 0; SI_16 255 at 1 as FF 00, low byte first;
                // UI_16 0x1234 at 3 as 34 12; the swapped SI_16e at 5 as 12 34; UI_32 0x12345678
                // at 7 as 78 56 34 12; UI_32e 305419896, the same value in decimal, at 0x0B as 12
                // 34 56 78.
                Assert.Equal(new byte[] { 200, 0xFF, 0x00, 0x34, 0x12, 0x12, 0x34, 0x78, 0x56, 0x34, 0x12, 0x12, 0x34, 0x56, 0x78 }, device.Eeprom.Take(15).ToArray());
                Assert.Equal("ABCDEF", System.Text.Encoding.ASCII.GetString(device.Eeprom, 0x20, 6));
                Assert.Contains("Erase FF", device.Commands);
                // The device handles bytes on its own thread, so the restart count is polled for
                // up to 2000 ms instead of read once.
                Assert.True(SpinWait.SpinUntil(() => device.Restarts > 0, 2000));
            }
        }

        [Fact]
        public void KfwFileOntoDeviceWhoseSupportFirmwareRuns()
        {
            using (var device = new Stm32DeviceStandIn(firmwareRunning: true))
            {
                // Adjacent records are joined into one write, a gap starts another.
                HexFile firmware = Firmware(0x0800_0000, Application);
                // Skip(1) drops the second image's extended address record and SkipLast(1) its
                // EOF, and the data record goes before the first image's EOF; the base 0x08000000
                // set by the first record still applies, so address 0x0100 lands at 0x08000100.
                firmware.Records.InsertRange(firmware.Records.Count - 1, Firmware(0x0800_0100, Application.Take(16).ToArray()).Records.Skip(1).SkipLast(1));
                Assert.Equal(ErrorCode.OK, Run(device, this.Write(".kfw", Info(firmware))));

                // The running firmware answers "RI" before the bootloader commands. The three
                // adjacent 16-byte records appear as one 48-byte write, and the record after the
                // gap as a second write.
                Assert.Equal(new[] { "RI", "Get", "ReadoutUnprotect", "WriteUnprotect", "Erase FF", "Write 0x08000000 48", "Write 0x08000100 16", "Go 0x08000000" }, device.Commands);
                Assert.Equal(Application.Concat(Application.Take(16)), device.Flash.Values);
            }
        }

        [Fact]
        public void HexFileNeedsIgnoreHardware()
        {
            using (var device = new Stm32DeviceStandIn())
            {
                string hexPath = Path.Combine(this._Folder, "application.hex");
                File.WriteAllLines(hexPath, Firmware(0x0800_0000, Application).Records);

                // A .hex file yields an info with only HexFile set; without IgnoreHardware the
                // test expects InvalidArguments before any command reaches the device.
                Assert.Equal(ErrorCode.InvalidArguments, Run(device, hexPath));
                Assert.Empty(device.Commands);

                Assert.Equal(ErrorCode.OK, Run(device, hexPath, ignoreHardware: true));
                // With IgnoreHardware set, the hardware designation is never queried.
                Assert.DoesNotContain("RI", device.Commands);
                Assert.Equal(Application, device.Flash.Values);
            }
        }

        [Fact]
        public void SuppressResetLeavesTheDeviceRunning()
        {
            using (var device = new Stm32DeviceStandIn(firmwareRunning: true))
            {
                // No HEX image, so only the EEPROM is written, through the running support
                // firmware.
                Assert.Equal(ErrorCode.OK, Run(device, this.Write(".kfw", Info(null, Eeprom())), suppressReset: true));
                // Gives a late "CR" time to arrive, so a zero restart count means none was sent.
                Thread.Sleep(300);

                Assert.Equal(200, device.Eeprom[0]);
                Assert.Equal(0, device.Restarts);
            }
        }

        [Fact]
        public void ReadProtectionReplacesGo()
        {
            using (var device = new Stm32DeviceStandIn(firmwareRunning: true))
            {
                ZalretecBootloaderInfo info = Info(Firmware(0x0800_0000, Application), Eeprom());
                info.System.ProcessorInformation.ReadProtectionLevel = 1;
                // The test expects ReadoutProtect in place of Go. The device's ReadoutProtect
                // resets into its firmware, which then takes the EEPROM writes checked below.
                Assert.Equal(ErrorCode.OK, Run(device, this.Write(".kfw", info)));

                Assert.Contains("ReadoutProtect", device.Commands);
                Assert.DoesNotContain(device.Commands, command => command.StartsWith("Go"));
                Assert.Equal(200, device.Eeprom[0]);
            }
        }

        [Fact]
        public void EepromOnlyFileWritesOnlyTheEeprom()
        {
            using (var device = new Stm32DeviceStandIn(firmwareRunning: true))
            {
                Assert.Equal(ErrorCode.OK, Run(device, this.Write(".kfw", Info(null, Rec(0x10, DataTypesEeprom.UI_16, "513"), Rec(0x12, DataTypesEeprom.SI_8, "-2")))));

                // 513 is 0x0201, stored as 01 02; SI_8 -2 is stored as 0xFE.
                Assert.Equal(new byte[] { 0x01, 0x02, 0xFE }, device.Eeprom.Skip(0x10).Take(3));
                Assert.Empty(device.Flash);
                // Only support firmware commands may appear; any bootloader command would fail
                // this check.
                Assert.All(device.Commands, command => Assert.Contains(command, new[] { "RI", "We", "RE", "CR" }));
            }

            // A negative value in an unsigned record is refused, not wrapped.
            using (var device = new Stm32DeviceStandIn(firmwareRunning: true))
            {
                // A fresh device, so its command log holds only this run.
                Assert.NotEqual(ErrorCode.OK, Run(device, this.Write(".kfw", Info(null, Rec(0x10, DataTypesEeprom.UI_8, "-1")))));
                Assert.DoesNotContain("We", device.Commands);
            }
        }

        [Fact]
        public void SilentDeviceAndNoFirmwareIsRefused()
        {
            using (var device = new Stm32DeviceStandIn())
            {
                // A device neither running firmware nor synced answers nothing; with no image to
                // flash, the test expects InvalidArguments and no command logged.
                Assert.Equal(ErrorCode.InvalidArguments, Run(device, this.Write(".kfw", Info(null, Eeprom()))));
                Assert.Empty(device.Commands);
            }
        }

        [Fact]
        public void OtherHardwareOrProcessorIsRefused()
        {
            // Hardware 8 against the file's 7 gives WrongHardware.
            using (var device = new Stm32DeviceStandIn(firmwareRunning: true) { HardwareId = 8 })
                Assert.Equal(ErrorCode.WrongHardware, Run(device, this.Write(".kfw", Info(null, Eeprom()))));

            // Index 4 lies above the file's maximum 3.
            using (var device = new Stm32DeviceStandIn(firmwareRunning: true) { HardwareIndex = 4 })
                Assert.Equal(ErrorCode.WrongHardware, Run(device, this.Write(".kfw", Info(null, Eeprom()))));

            // Revision 0x0FFF lies below MinRevId 0x1000, which counts as a processor mismatch.
            using (var device = new Stm32DeviceStandIn(firmwareRunning: true) { RevisionId = 0x0FFF })
                Assert.Equal(ErrorCode.WrongCPU, Run(device, this.Write(".kfw", Info(null, Eeprom()))));

            using (var device = new Stm32DeviceStandIn(firmwareRunning: true) { ProcessorId = 0x417 })
            {
                // Processor 0x417 against 0x440 fails at the first check, so nothing after "RI"
                // reaches the device.
                Assert.Equal(ErrorCode.WrongCPU, Run(device, this.Write(".kfw", Info(null, Eeprom()))));
                Assert.Equal(new[] { "RI" }, device.Commands);
            }
        }

        [Fact]
        public void ExtendedEraseDependsOnTheProcessor()
        {
            // Each case pairs a processor with the erase log line expected, or null where the test
            // expects the run to be refused.
            foreach (var (processor, erase) in new[] { ((ushort)0x440, "ExtendedErase FFFF"), ((ushort)0x417, "ExtendedErase 512 pages"), ((ushort)0x450, null) })
            {
                using (var device = new Stm32DeviceStandIn(firmwareRunning: true) { ProcessorId = processor, EraseCommand = 0x44 })
                {
                    ZalretecBootloaderInfo info = Info(Firmware(0x0800_0000, Application));
                    // A processor ID of 0 in the file passes any device in CheckCompatibility, so
                    // only the erase choice differs between cases.
                    info.System.ProcessorInformation.ProcessorID = 0;
                    ErrorCode result = Run(device, this.Write(".kfw", info));

                    if (erase == null)
                    {
                        Assert.Equal(ErrorCode.UnknownError, result);
                        // The refused case keeps UnknownError with "Command not supported" and
                        // leaves flash untouched.
                        Assert.Equal("Command not supported", Core.ErrorMessage);
                        Assert.Empty(device.Flash);
                    }
                    else
                    {
                        Assert.Equal(ErrorCode.OK, result);
                        Assert.Contains(erase, device.Commands);
                        Assert.Equal(Application, device.Flash.Values);
                    }
                }
            }
        }

        [Fact]
        public void FilesAndErrorLog()
        {
            string folder = Directory.GetCurrentDirectory();
            string hexPath = Path.Combine(this._Folder, "corrupted.hex");
            // Record(0, 0, {1, 2}) is ":020000000102FB"; changing the data to 01 03 makes the
            // bytes sum to 0x101, so ParseRecord rejects it.
            File.WriteAllLines(hexPath, new[] { Record(0, 0, new byte[] { 1, 2 }).Replace("0102", "0103") });
            // Error.log is written to the working directory, so the test moves into its own folder
            // and moves back in finally.
            Directory.SetCurrentDirectory(this._Folder);
            try
            {
                // No device is needed: the file is checked before any port is used, and
                // Core.ComPort falls back to "COM1".
                Assert.Equal(ErrorCode.FileNotFound, Run(null, Path.Combine(this._Folder, "missing.kfw"), logErrors: true));
                Assert.Contains("FileNotFound", File.ReadAllText("Error.log"));

                Assert.Equal(ErrorCode.CorruptedFile, Run(null, hexPath, ignoreHardware: true, logErrors: true));
                // The parse fails in the Bootloader constructor, which logs the BootException's
                // message before rethrowing.
                Assert.Contains("Invalid record :", File.ReadAllText("Error.log"));
            }
            finally
            {
                Directory.SetCurrentDirectory(folder);
            }

            using (var device = new Stm32DeviceStandIn(firmwareRunning: true))
            {
                // CreateXML writes firmware.xml beside firmware.kfw, by Path.ChangeExtension.
                Assert.Equal(ErrorCode.OK, Run(device, this.Write(".kfw", Info(null, Eeprom())), createXml: true));
                using (var reader = new StreamReader(Path.Combine(this._Folder, "firmware.xml")))
                {
                    var written = (ZalretecBootloaderInfo)new XmlSerializer(typeof(ZalretecBootloaderInfo)).Deserialize(reader);
                    // Indexes follow Eeprom()'s order: 4 is the UI_32 record, 6 the string; both
                    // values must come back exactly as given.
                    Assert.Equal("0x12345678", written.EEprom.DataRecList[4].ValueString);
                    Assert.Equal("ABCDEF", written.EEprom.DataRecList[6].ValueString);
                }
            }
        }

        /// <summary>
        /// Collects every report, so Run can check where the final one falls.
        /// </summary>
        private class Reports : IProgress<ProgressReport>
        {
            public readonly List<ProgressReport> All = new List<ProgressReport>();

            public void Report(ProgressReport value) => this.All.Add(value);
        }

        /// <summary>
        /// Sets every Core setting on each call, because Core is static and an earlier test's
        /// values would otherwise stay.
        /// </summary>
        internal static ErrorCode Run(Stm32DeviceStandIn device, string filePath, bool ignoreHardware = false, bool suppressReset = false, bool createXml = false, bool logErrors = false)
        {
            Core.ComPort = device?.PortName ?? "COM1";
            Core.Baudrate = 38400;
            Core.IgnoreHardware = ignoreHardware;
            Core.SuppressReset = suppressReset;
            Core.CreateXML = createXml;
            Core.LogErrors = logErrors;
            var progress = new Reports();
            Core.Program(filePath, progress);

            // KMBootTool's window closes at the first report that reaches TotalProgress.
            Assert.Equal(progress.All.Count - 1, progress.All.FindIndex(report => report.CurrentProgress >= report.TotalProgress));
            return Core.ReturnCode;
        }

        internal string Write(string extension, ZalretecBootloaderInfo info)
        {
            // Always serialized as XML whatever the extension, which Core reads the same way for
            // .kfw and .xml.
            string path = Path.Combine(this._Folder, "firmware" + extension);
            using (var writer = new StreamWriter(path))
                new XmlSerializer(typeof(ZalretecBootloaderInfo)).Serialize(writer, info);
            return path;
        }

        internal static ZalretecBootloaderInfo Info(HexFile firmware, params DataRec[] eeprom)
        {
            var info = new ZalretecBootloaderInfo() { HexFile = firmware };
            // These limits match the device's defaults: processor 0x440, revision 0x1001 at least
            // 0x1000, hardware 7, index 2 within 1 to 3.
            info.System.ProcessorInformation.ProcessorID = 0x440;
            info.System.ProcessorInformation.MinRevId = 0x1000;
            info.System.HardwareInformation.HardwareID = 7;
            info.System.HardwareInformation.MinHardwareIndex = 1;
            info.System.HardwareInformation.MaxHardwareIndex = 3;
            info.EEprom.DataRecList.AddRange(eeprom);
            return info;
        }

        /// <summary>
        /// Records of each kind: 8, 16 and 32 bit, swapped, string; decimal and hex values.
        /// </summary>
        internal static DataRec[] Eeprom()
        {
            return new[]
            {
                Rec(0x00, DataTypesEeprom.UI_8, "200"),
                Rec(0x01, DataTypesEeprom.SI_16, "255"),
                Rec(0x03, DataTypesEeprom.UI_16, "0x1234"),
                Rec(0x05, DataTypesEeprom.SI_16e, "0x1234"),
                Rec(0x07, DataTypesEeprom.UI_32, "0x12345678"),
                Rec(0x0B, DataTypesEeprom.UI_32e, "305419896"),
                Rec(0x20, DataTypesEeprom.STR_X, "ABCDEF"),
            };
        }

        internal static DataRec Rec(uint address, DataTypesEeprom type, string value)
        {
            return new DataRec() { Address = address, DataType = type, ValueString = value };
        }

        /// <summary>
        /// An Intel HEX image: an extended linear address record, then 16-byte data records.
        /// </summary>
        internal static HexFile Firmware(uint address, byte[] data)
        {
            var hex = new HexFile();
            // The extended linear address record holds the upper 16 bits: 0x0800_0000 gives
            // payload 08 00.
            hex.Records.Add(Record(0, 0x04, new[] { (byte)(address >> 24), (byte)(address >> 16) }));
            for (int i = 0; i < data.Length; i += 16)
                hex.Records.Add(Record((ushort)(address + i), 0x00, data.Skip(i).Take(16).ToArray()));
            // Type 0x01 is EOF with no data; ToDictionary stops there.
            hex.Records.Add(Record(0, 0x01, new byte[0]));
            return hex;
        }

        internal static string Record(ushort address, byte type, byte[] data)
        {
            byte[] record = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, type }.Concat(data).ToArray();
            // The checksum is the two's complement of the byte sum: for 02 00 00 00 01 02 the sum
            // is 5, so 0xFB.
            return ":" + Convert.ToHexString(record) + ((byte)-record.Sum(b => b)).ToString("X2");
        }
    }
}
