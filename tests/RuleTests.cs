/*
 * Checks the rules a programming run depends on, using helpers from ProgramTests: how a data
 * record parses and shows its value, how an Intel HEX image becomes an address-to-bytes map, and
 * which error code a run returns for each kind of bad device answer.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zalretec.Bootloader.Logic;
using Zalretec.Bootloader.Model;
using Zalretec.Bootloader.Stubs;
using Zalretec.IntelHexInterpreter;

namespace Zalretec.Bootloader.Tests
{
    /// <summary>
    /// The rules a run rests on: the values of the file, its hex image, and what the device answers.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ValueStringKeepsDecimalHexAndText()
        {
            DataRec decimalValue = ProgramTests.Rec(0, DataTypesEeprom.UI_16, "26");
            DataRec hexValue = ProgramTests.Rec(0, DataTypesEeprom.UI_16, "0x1a");
            DataRec text = ProgramTests.Rec(0, DataTypesEeprom.STR_X, "0x1a");

            // A decimal value keeps the text as written, while a hex value is shown in upper-case
            // digits with a lower-case 0x prefix.
            Assert.Equal((26L, "26"), (decimalValue.Value.Value, decimalValue.ValueString));
            Assert.Equal((26L, "0x1A"), (hexValue.Value.Value, hexValue.ValueString));
            Assert.Equal(26L, ProgramTests.Rec(0, DataTypesEeprom.UI_16, "0X1A").Value);
            // A string-typed record has no numeric value and keeps its raw text, even when that
            // text looks like hex.
            Assert.Equal((null, "0x1a"), (text.Value, text.ValueString));
            Assert.Equal("", new DataRec() { DataType = DataTypesEeprom.UI_8 }.ValueString);
        }

        [Fact]
        public void HexAddressRecordsMoveTheBaseAndEofEnds()
        {
            var hex = new HexFile();
            hex.Records.Add(ProgramTests.Record(0x0010, 0x00, new byte[] { 1 }));
            hex.Records.Add(ProgramTests.Record(0, 0x02, new byte[] { 0x10, 0x00 }));
            hex.Records.Add(ProgramTests.Record(0x0020, 0x00, new byte[] { 2 }));
            hex.Records.Add(ProgramTests.Record(0, 0x04, new byte[] { 0x08, 0x01 }));
            hex.Records.Add(ProgramTests.Record(0, 0x05, new byte[] { 0x08, 0x00, 0x01, 0x01 }));
            hex.Records.Add(ProgramTests.Record(0x0030, 0x00, new byte[] { 3, 4 }));
            hex.Records.Add(ProgramTests.Record(0, 0x01, new byte[0]));
            hex.Records.Add(ProgramTests.Record(0x0040, 0x00, new byte[] { 5 }));

            Dictionary<uint, byte[]> data = hex.ToDictionary();

            // Trace: 0x10 uses base 0; segment record 0x1000 times 16 gives 0x10000 plus 0x20;
            // linear record 0x0801 gives base 0x0801_0000 plus 0x30. The start-address record
            // (type 05) leaves the base alone, and the record after end-of-file (type 01) is
            // dropped.
            Assert.Equal(new uint[] { 0x10, 0x10020, 0x0801_0030 }, data.Keys);
            Assert.Equal(new byte[] { 3, 4 }, data[0x0801_0030]);

            // Type 0x10 is not an Intel HEX record type, so the whole file is rejected.
            hex.Records.Insert(0, ProgramTests.Record(0, 0x10, new byte[] { 1 }));
            Assert.Equal(ErrorCode.CorruptedFile, Assert.Throws<BootException>(() => hex.ToDictionary()).ErrorCode);
        }

        [Fact]
        public void EepromReadBackMustMatchAndCarryItsChecksum()
        {
            using (var tests = new ProgramTests())
            {
                string file = tests.Write(".kfw", ProgramTests.Info(null, ProgramTests.Eeprom()));

                // Wrong read-back data is a failed check, but a wrong read-back checksum is
                // reported as a communication error instead.
                using (var device = new Stm32DeviceStandIn(firmwareRunning: true) { CorruptReadBack = true })
                    Assert.Equal(ErrorCode.CheckFailed, ProgramTests.Run(device, file));

                using (var device = new Stm32DeviceStandIn(firmwareRunning: true) { BadReadBackChecksum = true })
                    Assert.Equal(ErrorCode.ComError, ProgramTests.Run(device, file));
            }
        }

        [Fact]
        public void DeviceThatNeverAnswersIsAnUnreachablePort()
        {
            using (var tests = new ProgramTests())
            using (var device = new Stm32DeviceStandIn() { PoweredOff = true })
            {
                Assert.Equal(ErrorCode.UnreachablePort, ProgramTests.Run(device, tests.Write(".kfw", ProgramTests.Info(ProgramTests.Firmware(0x0800_0000, new byte[] { 1 })))));
                // An unreachable port leaves Core.ErrorMessage empty.
                Assert.Equal(string.Empty, Core.ErrorMessage);
            }
        }
    }
}
