/*
 * Runs the whole programming sequence over one serial port, mixing the ROM bootloader commands
 * with a second protocol. That protocol uses ASCII requests (RI, We, RE, CR), binary fields and a
 * sum checksum. ProgramFW first probes with RI. If nothing answers, it enters the bootloader,
 * unprotects and, unless IgnoreHardware is set, erases and loads the image from
 * LoadSupportFirmware, then reads the hardware designation. After a compatibility check it
 * re-enters the bootloader to erase and write the application, starts or protects it, and then
 * writes and verifies EEPROM parameters. Init leaves parity Even and the RI/We/RE side uses None,
 * so the order of calls decides which framing is active.
 */
using Zalretec.Bootloader.Model;
using Zalretec.Windows.ProgressWindowProject;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Zalretec.Bootloader.Logic.STM32
{
    internal partial class STM32Bootloader : Bootloader
    {
        /// <summary>
        /// Default wait for each reply read, used unless a command passes a longer one.
        /// </summary>
        private const int _COM_TIMEOUT_MS = 1000;
        /// <summary>
        /// CustomWriteMemory only writes firmware entries that start at or above this address and
        /// end below _STM_FLASH_END_ADDRESS; StartApplication also jumps here.
        /// </summary>
        private const uint _STM_FLASH_START_ADDRESS = 0x0800_0000;
        private const uint _STM_FLASH_END_ADDRESS = 0x1FFF_0000;
        /// <summary>
        /// Number of attempts for each non-string EEPROM write in WriteEepromParam.
        /// </summary>
        private const int _NUM_OF_TRIALS = 3;
        /// <summary>
        /// All progress reports are expressed out of this total.
        /// </summary>
        private const int _MAX_PROGRESS = 100;
        private const bool COM_DEBUG = false;

        public STM32Bootloader(ZalretecBootloaderInfo info, string comPort, int baudRate) : base(info, comPort, baudRate)
        {
        }

        /// <summary>
        /// Discards unread input before writing, so the next SerialRead sees only bytes received
        /// after this request. A reply to an earlier request that is still arriving at this moment
        /// is dropped.
        /// </summary>
        private void SerialWrite(byte[] data, int offset, int count)
        {
            _Port.DiscardInBuffer();

            _Port.Write(data, offset, count);
        }

        /// <summary>
        /// Probes with RI plus CR on a port opened if needed, expecting a 24-byte reply that passes
        /// CheckChecksum and ParseHWDesignation. Any exception, a timeout included, closes the
        /// port, waits 50 ms and returns false. The next Open then creates a new port.
        /// </summary>
        private bool TryCommunication()
        {
            Open();

            byte[] tx = new byte[] { (byte)'R', (byte)'I', 0x0D };
            try
            {
                SerialWrite(tx, 0, tx.Length);

                byte[] rx = new byte[24];
                this.SerialRead(rx, 0, rx.Length, _COM_TIMEOUT_MS).Wait();

                CheckChecksum(rx);

                ParseHWDesignation(rx);
            }
            catch (Exception)
            {
                Close();
                System.Threading.Tasks.Task.Delay(50).Wait();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the image from LoadSupportFirmware through the bootloader, starts it with
        /// StartApplication, and waits 500 ms before returning.
        /// </summary>
        private void ProgramAndStartSupportFirmware(IProgress<ProgressReport> progress = null, int startPercentage = 0, int rangePercentage = 100)
        {
            CustomWriteMemory(this.LoadSupportFirmware(), progress, startPercentage, rangePercentage);

            this.StartApplication();

            System.Threading.Tasks.Task.Delay(500).Wait();
        }

        /// <summary>
        /// Writes a STR_X parameter in frames of up to four characters: We, CR, address, length,
        /// four data bytes and a sum checksum. Each frame needs a 4-byte reply with ACK in its last
        /// byte, and no retry is made. The address byte starts four below param.Address and is
        /// raised by 4 before every frame. For address 0x20 and text ABCDEF, the first frame writes
        /// ABCD to 0x20 and the last writes EF, length 2, to 0x24, padded with zeros.
        /// </summary>
        private void WriteEepromString(int paramIndex)
        {
            DataRec param = this._BootloaderInfo.EEprom.DataRecList[paramIndex];
            string text = param.ValueString;
            byte[] requestWrite = new byte[] { (byte)'W', (byte)'e', 0x0D, (byte)(param.Address - 4), 0, 0, 0, 0, 0, 0 };
            char[] processChars;
            byte[] rx = new byte[4];

            // Process in chunks of 4
            int chunks = text.Length / 4;
            // chunks counts full groups of four, and the rest, possibly empty, goes in the final
            // frame below. So text of length 8 ends with a zero-length frame at param.Address + 8.
            for (int i = 0; i < chunks; i++) // Send Write EEPROM command every 4 chars add 4 to offset
            {
                processChars = text.Substring(0, 4).ToCharArray();
                text = text.Substring(4);
                requestWrite[3] += 4;
                requestWrite[4] = 4;
                // Characters are cast to byte, so only their low 8 bits are sent.
                requestWrite[5] = (byte)processChars[0];
                requestWrite[6] = (byte)processChars[1];
                requestWrite[7] = (byte)processChars[2];
                requestWrite[8] = (byte)processChars[3];
                requestWrite[9] = ComputeSUMChecksum(requestWrite, 0, requestWrite.Length - 1);

                try
                {
                    this.SerialWrite(requestWrite, 0, requestWrite.Length);
                    // SerialRead is waited on with Wait, so its TimeoutException arrives as the
                    // InnerException of an AggregateException; the filter below matches it by its
                    // message.
                    this.SerialRead(rx, 0, rx.Length, _COM_TIMEOUT_MS).Wait();

                    if (rx[3] != (byte)ZalretecProtocol.ACK)
                    {
                        Core.WriteErrorToFile("Missing ACK!", ErrorCode.CommandRejected);
                        throw new BootException(ErrorCode.CommandRejected, "Missing ACK!");
                    }
                }
                catch (Exception ex) when (ex.InnerException.Message == "Timeout")
                {
                    Core.WriteErrorToFile("Timeout during communication!", ErrorCode.CommandRejected);
                    throw new BootException(ErrorCode.CommandRejected, "Timeout during communication!", ex.InnerException);
                }
                catch (Exception)
                {
                    throw;
                }
            }

            processChars = text.ToCharArray(); // Send Write EEPROM command for remaining chars add 4 or actual length of char array to offset
            requestWrite[3] = (byte)(requestWrite[3] + 4);
            requestWrite[4] = (byte)text.Length;
            // ElementAtOrDefault yields '\0' past the end of the remaining text, so unused
            // positions are sent as 0.
            requestWrite[5] = (byte)((processChars.ElementAtOrDefault(0) == '\0') ? 0 : processChars[0]);
            requestWrite[6] = (byte)((processChars.ElementAtOrDefault(1) == '\0') ? 0 : processChars[1]);
            requestWrite[7] = (byte)((processChars.ElementAtOrDefault(2) == '\0') ? 0 : processChars[2]);
            requestWrite[8] = (byte)((processChars.ElementAtOrDefault(3) == '\0') ? 0 : processChars[3]);
            requestWrite[9] = ComputeSUMChecksum(requestWrite, 0, requestWrite.Length - 1);

            try
            {
                this.SerialWrite(requestWrite, 0, requestWrite.Length);
                this.SerialRead(rx, 0, rx.Length, _COM_TIMEOUT_MS).Wait();

                if (rx[3] != (byte)ZalretecProtocol.ACK)
                {
                    Core.WriteErrorToFile("Missing ACK!", ErrorCode.CommandRejected);
                    throw new BootException(ErrorCode.CommandRejected, "Missing ACK!");
                }
            }
            catch (Exception ex) when (ex.InnerException.Message == "Timeout")
            {
                Core.WriteErrorToFile("Timeout during communication!", ErrorCode.CommandRejected);
                throw new BootException(ErrorCode.CommandRejected, "Timeout during communication!", ex.InnerException);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes each non-string parameter as We, CR, address, byte count, up to four value bytes
        /// and a sum checksum. A reply whose fourth byte is not ACK is retried up to _NUM_OF_TRIALS
        /// times, 500 ms apart. STR_X entries go to WriteEepromString instead. Progress advances by
        /// rangePercentage divided by the parameter count, truncated to a whole percent per
        /// parameter, and the final report lands on startPercentage + rangePercentage.
        /// </summary>
        private async System.Threading.Tasks.Task WriteEepromParam(IProgress<ProgressReport> progress = null, int startPercentage = 0, int rangePercentage = 0)
        {
            // Init leaves parity Even, and the Protect path in ProgramFW never calls
            // StartApplication, so parity is forced to None here before any We request.
            this._Port.Parity = Parity.None;
            float progressPerPoint = rangePercentage / (float)(this._BootloaderInfo.EEprom.DataRecList.Count);
            int incrementerPercentage = startPercentage;

            // tx is reused for every parameter. Bytes past the current length keep what an earlier
            // parameter left there, and they still enter the checksum.
            byte[] tx = new byte[] { (byte)'W', (byte)'e', 0x0D, 0, 0, 0, 0, 0, 0, 0 };

            for (int i = 0; i < this._BootloaderInfo.EEprom.DataRecList.Count; i++)
            {
                DataRec param = this._BootloaderInfo.EEprom.DataRecList[i];

                // some additional protection against negative values and wraparound
                if ((param.DataType == DataTypesEeprom.UI_8 || param.DataType == DataTypesEeprom.UI_16 ||
                     param.DataType == DataTypesEeprom.UI_32 || param.DataType == DataTypesEeprom.UI_16e || 
                     param.DataType == DataTypesEeprom.UI_32e) 
                    && param.Value < 0)
                {
                    Core.WriteErrorToFile("Invalid eeprom data (sign mismatch)!", ErrorCode.CommandRejected);
                    throw new BootException(ErrorCode.CommandRejected, "Invalid eeprom data (sign mismatch)!");
                }

                progress?.Report(new ProgressReport() { CurrentProgress = incrementerPercentage, TotalProgress = _MAX_PROGRESS });

                // Only the low 8 bits of param.Address are sent.
                tx[3] = (byte)(param.Address);

                if (param.DataType == DataTypesEeprom.UI_8 ||
                    param.DataType == DataTypesEeprom.SI_8)
                {
                    tx[4] = 1;
                    tx[5] = (byte)(param.Value & 0xFF);
                }
                else if (param.DataType == DataTypesEeprom.UI_16  ||
                         param.DataType == DataTypesEeprom.SI_16)
                {
                    tx[4] = 2;
                    // Plain types are sent least-significant byte first. UI_16 0x1234 goes out as
                    // 0x34 0x12, and the swapped 'e' variants as 0x12 0x34.
                    tx[5] = (byte)(param.Value & 0xFF);
                    tx[6] = (byte)((param.Value >> 8) & 0xFF);
                }
                else if(param.DataType == DataTypesEeprom.UI_16e ||
                        param.DataType == DataTypesEeprom.SI_16e)
                {
                    tx[4] = 2;
                    tx[5] = (byte)((param.Value >> 8) & 0xFF);
                    tx[6] = (byte)(param.Value & 0xFF );
                }
                else if(param.DataType == DataTypesEeprom.UI_32 ||
                        param.DataType == DataTypesEeprom.SI_32)
                {
                    tx[4] = 4;
                    tx[5] = (byte)(param.Value & 0xFF);
                    tx[6] = (byte)((param.Value >> 8) & 0xFF);
                    tx[7] = (byte)((param.Value >> 16) & 0xFF);
                    tx[8] = (byte)((param.Value >> 24) & 0xFF);
                }
                else if (param.DataType == DataTypesEeprom.UI_32e ||
                         param.DataType == DataTypesEeprom.SI_32e)
                {
                    tx[4] = 4;
                    tx[5] = (byte)((param.Value >> 24) & 0xFF);
                    tx[6] = (byte)((param.Value >> 16) & 0xFF);
                    tx[7] = (byte)((param.Value >> 8) & 0xFF);
                    tx[8] = (byte)(param.Value & 0xFF);
                }
                else if (param.DataType == DataTypesEeprom.STR_X)
                {
                    // The string path skips the checksum and retry loop below; WriteEepromString
                    // reports failure by throwing.
                    this.WriteEepromString(i);
                    incrementerPercentage += (int)progressPerPoint;
                    continue;
                }
                else
                    throw new FormatException("Invalid bootloader file!");

                tx[tx.Length - 1] = ComputeSUMChecksum(tx, 0, tx.Length - 1);

                byte[] rx = new byte[4];

                // A timeout inside SerialRead is not caught here, so it ends all retries at once.
                // Only a non-ACK reply leads to another try.
                for (int tries = 0; tries < _NUM_OF_TRIALS; tries++)
                {
                    this.SerialWrite(tx, 0, tx.Length);
                    await this.SerialRead(rx, 0, rx.Length, _COM_TIMEOUT_MS);

                    if (rx[3] == (byte)ZalretecProtocol.ACK)
                        break;
                    else
                        System.Threading.Tasks.Task.Delay(500).Wait();
                }

                // After the last try, NACK and any other non-ACK code are logged and thrown with
                // different messages.
                if (rx[3] == (byte)ZalretecProtocol.NACK)
                {
                    Core.WriteErrorToFile("NACK during EEPROM programming", ErrorCode.CommandRejected);
                    throw new BootException(ErrorCode.CommandRejected, "NACK during EEPROM programming.");
                }

                if (rx[3] != (byte)ZalretecProtocol.ACK)
                {
                    Core.WriteErrorToFile("Unknown communication error during EEPROM programming. ReturnCode from Device: 0x" + rx[3].ToString("X2"), ErrorCode.CommandRejected);
                    throw new BootException(ErrorCode.CommandRejected, "Unknown communication error during EEPROM programming. ReturnCode from Device: 0x" + rx[3].ToString("X2"));
                }

                incrementerPercentage += (int)progressPerPoint;
            }

            progress?.Report(new ProgressReport() { CurrentProgress = startPercentage + rangePercentage, TotalProgress = _MAX_PROGRESS });
        }

        /// <summary>
        /// Reads each parameter back with RE, CR, address and length, runs CheckChecksum on the
        /// reply, and compares the data starting at rx[3]. Strings are compared character by
        /// character. The first mismatch throws CheckFailed naming the address. With no parameters,
        /// only the final progress report is made.
        /// </summary>
        private async System.Threading.Tasks.Task VerifyEepromParam(IProgress<ProgressReport> progress, int startPercentage, int rangePercentage)
        {
            if (this._BootloaderInfo.EEprom.DataRecList.Count > 0)
            {
                float progressPerPoint = rangePercentage / (float)(this._BootloaderInfo.EEprom.DataRecList.Count);
                int incrementerPercentage = startPercentage;
                byte[] tx = new byte[] { (byte)'R', (byte)'E', 0x0D, 0, 0 };

                for (int i = 0; i < this._BootloaderInfo.EEprom.DataRecList.Count; i++)
                {
                    DataRec param = this._BootloaderInfo.EEprom.DataRecList[i];

                    progress?.Report(new ProgressReport() { CurrentProgress = incrementerPercentage, TotalProgress = _MAX_PROGRESS });

                    tx[3] = (byte)(param.Address);

                    if (param.DataType == DataTypesEeprom.UI_8 ||
                        param.DataType == DataTypesEeprom.SI_8)
                    {
                        tx[4] = 1;
                    }
                    else if (param.DataType == DataTypesEeprom.UI_16 ||
                             param.DataType == DataTypesEeprom.SI_16 ||
                             param.DataType == DataTypesEeprom.UI_16e ||
                             param.DataType == DataTypesEeprom.SI_16e)
                    {
                        tx[4] = 2;
                    }
                    else if (param.DataType == DataTypesEeprom.UI_32 ||
                             param.DataType == DataTypesEeprom.SI_32  ||
                             param.DataType == DataTypesEeprom.UI_32e ||
                             param.DataType == DataTypesEeprom.SI_32e)
                    {
                        tx[4] = 4;
                    }
                    else if (param.DataType == DataTypesEeprom.STR_X)
                    {
                        tx[4] = (byte)(param.ValueString.Length);
                    }
                    else
                        throw new FormatException("Invalid bootloader file!");

                    // The reply is the data length plus 4: three leading bytes, the data, and one
                    // trailing byte. A 2-byte parameter therefore gives 6 bytes.
                    byte[] rx = new byte[4 + tx[4]];
                    this.SerialWrite(tx, 0, tx.Length);
                    await this.SerialRead(rx, 0, rx.Length, _COM_TIMEOUT_MS);

                    this.CheckChecksum(rx);

                    // For swapped types, byte o of the value is compared with rx[tx[4] - o + 2].
                    // With length 4, the least significant byte sits at rx[6] and the most
                    // significant at rx[3].
                    for (int o = 0; o < tx[4]; o++)
                    {
                        if (param.DataType == DataTypesEeprom.STR_X)
                        {
                            if (param.ValueString[o] != rx[o + 3])
                            {
                                Core.WriteErrorToFile(string.Format("EEPROM param verification failed! Address 0x{0:X2}", param.Address), ErrorCode.CheckFailed);
                                throw new BootException(ErrorCode.CheckFailed, string.Format("EEPROM param verification failed! Address 0x{0:X2}", param.Address));
                            }
                        }
                        else if (param.DataType == DataTypesEeprom.UI_16e ||
                                 param.DataType == DataTypesEeprom.SI_16e  ||
                                 param.DataType == DataTypesEeprom.UI_32e ||
                                 param.DataType == DataTypesEeprom.SI_32e)
                        {
                            // For the swapped 'e' types, rx[3] holds the most significant byte. A 2-byte
                            // 0x1234 must read back as rx[3] = 0x12, rx[4] = 0x34.
                            if ((byte)(param.Value >> ((8 * (o)))) != rx[(tx[4] - o) + 2])
                            {
                                Core.WriteErrorToFile(string.Format("EEPROM param verification failed! Address 0x{0:X2}", param.Address), ErrorCode.CheckFailed);
                                throw new BootException(ErrorCode.CheckFailed, string.Format("EEPROM param verification failed! Address 0x{0:X2}", param.Address));
                            }
                        }
                        else
                        {
                            // Plain numeric types must match byte o of the value, counted from the
                            // least significant, at rx[o + 3]. For UI_32 0x11223344, rx[3] must be
                            // 0x44 and rx[6] 0x11.
                            if ((byte)(param.Value >> ((8 * (o)))) != rx[o + 3])
                            {
                                Core.WriteErrorToFile(string.Format("EEPROM param verification failed! Address 0x{0:X2}", param.Address), ErrorCode.CheckFailed);
                                throw new BootException(ErrorCode.CheckFailed, string.Format("EEPROM param verification failed! Address 0x{0:X2}", param.Address));
                            }
                        }
                    }

                    incrementerPercentage += (int)progressPerPoint;
                }
            }

            progress?.Report(new ProgressReport() { CurrentProgress = startPercentage + rangePercentage, TotalProgress = _MAX_PROGRESS });
        }

        /// <summary>
        /// Blocks on GetID, so the device must be in bootloader mode when this refreshes
        /// ProcessorID.
        /// </summary>
        protected override void UpdateID()
        {
            this.GetID().Wait();
        }

        /// <summary>
        /// Merges firmware entries into contiguous blocks and writes each through WriteMemory,
        /// giving each block a share of rangePercentage in proportion to its size. An entry that
        /// starts exactly where the current block ends is appended, and any other starts a new
        /// block. Merging follows the dictionary's enumeration order. For 16-byte entries at
        /// 0x08000000 and 0x08000010 plus one at 0x08000100, two blocks result.
        /// </summary>
        protected override void CustomWriteMemory(Dictionary<uint, byte[]> firmware, IProgress<ProgressReport> progress = null, int startPercentage = 0, int rangePercentage = 100)
        {
            Dictionary<uint, byte[]> combinedData = new Dictionary<uint, byte[]>();
            List<byte> data = new List<byte>();
            uint address = 0;

            foreach (var pair in firmware)
            {
                // The test uses the entry's end address, so the whole entry must finish before
                // _STM_FLASH_END_ADDRESS.
                if (_STM_FLASH_START_ADDRESS <= pair.Key && pair.Key + pair.Value.Length < _STM_FLASH_END_ADDRESS)
                {
                    // address and data.Count both start at 0, so the first accepted entry always
                    // starts a new block.
                    if ((address + data.Count) != pair.Key)
                    {
                        if (data.Count > 0)
                        {
                            combinedData.Add(address, data.ToArray());
                            data.Clear();
                        }
                        address = pair.Key;
                    }

                    data.AddRange(pair.Value);
                }
            }
            if (data.Count > 0)
                combinedData.Add(address, data.ToArray());

            float incrementerPercentage = startPercentage;
            // This is progress per byte: a range of 55 over 1100 bytes makes each byte worth 0.05
            // percent.
            float progressPerPoint = rangePercentage / (float)combinedData.Values.Sum(arrays => arrays.Count());

            foreach (var pair in combinedData)
            {
                float deltaProgress = progressPerPoint * pair.Value.Count();
                // Each block gets a new token that is never cancelled. Start and range are
                // truncated to whole percents when passed on.
                this.WriteMemory(pair.Key, pair.Value, 0, pair.Value.Length, progress, new CancellationToken(), (int)incrementerPercentage, (int)deltaProgress).Wait();

                // The clamp keeps accumulated float steps from pushing the next block's start past
                // startPercentage + rangePercentage.
                incrementerPercentage = Math.Min(startPercentage + rangePercentage, incrementerPercentage + deltaProgress);
            }
        }

        /// <summary>
        /// Sends the same RI request as TryCommunication, but on the current port and without
        /// catching errors, so a missing or bad reply propagates to ProgramFW.
        /// </summary>
        protected override void RequestHardwareDesignation()
        {
            byte[] tx = new byte[] { (byte)'R', (byte)'I', 0x0D };
            this.SerialWrite(tx, 0, tx.Length);

            byte[] rx = new byte[24];
            this.SerialRead(rx, 0, rx.Length, _COM_TIMEOUT_MS).Wait();

            this.CheckChecksum(rx);

            this.ParseHWDesignation(rx);
        }

        /// <summary>
        /// Jumps to the flash start through Go, then switches parity to None for the RI/We/RE
        /// requests that follow.
        /// </summary>
        protected override void StartApplication()
        {
            this.Go(_STM_FLASH_START_ADDRESS).Wait();
            _Port.Parity = Parity.None;
        }

        /// <summary>
        /// Sends CR plus CR twice without reading any reply.
        /// </summary>
        protected override void RestartApplication()
        {
            byte[] tx = new byte[] { (byte)'C', (byte)'R', 0x0D, (byte)'C', (byte)'R', 0x0D };
            this.SerialWrite(tx, 0, tx.Length);
        }

        public override void ProgramFW(string filePath, IProgress<ProgressReport> progress)
        {
            int currentProgress = 0;
            int deltaProgress = 0;

            // Files whose extension contains hex are refused unless IgnoreHardware is set.
            if (System.IO.Path.GetExtension(filePath).Contains("hex") && !this.IgnoreHardware)
            {
                Core.WriteErrorToFile("Invalid arguments", ErrorCode.InvalidArguments);
                throw new BootException(ErrorCode.InvalidArguments);
            }

            progress?.Report(new ProgressReport() { CurrentProgress = 0, TotalProgress = _MAX_PROGRESS, ProgressMessage = "Try to communicate with device..." });
            // true means the device answered RI, so the stage that loads the support image through
            // the bootloader is skipped.
            bool supportFwAlreadyRunning = TryCommunication();

            if (!supportFwAlreadyRunning)
            {
                // With no RI reply, the only way forward is the bootloader path, which needs
                // firmware in the file.
                if (this._FirmwareDictionary.Count == 0)
                {
                    Core.WriteErrorToFile("The device doesn't reply and the bootloader file doesn't contain firmware data", ErrorCode.InvalidArguments);
                    throw new BootException(ErrorCode.InvalidArguments, "The device doesn't reply and the bootloader file doesn't contain firmware data.");
                }

                // The device does not reply and bootloader file contains firmware data
                progress?.Report(new ProgressReport() { CurrentProgress = 1, TotalProgress = _MAX_PROGRESS, ProgressMessage = "Enter bootmode..." });

                try
                {
                    this.Initialize().Wait();
                }
                catch (Exception ex)
                {
                    // Initialize runs under Wait, so the underlying error is the InnerException of
                    // the AggregateException.
                    Core.WriteErrorToFile($"(ProcID {ProcessorID}) ENTER BOOTMODE. InnerException: {ex.InnerException.Message}", ErrorCode.UnreachablePort);
                    throw new BootException(ErrorCode.UnreachablePort, ex);
                }

                // With IgnoreHardware set, no support image is loaded and no hardware designation
                // is read; the flag is also handed to CheckCompatibility.
                if (this.IgnoreHardware)
                {
                    progress?.Report(new ProgressReport() { CurrentProgress = 2, TotalProgress = _MAX_PROGRESS, ProgressMessage = "Unprotect chip..." });

                    this.Unprotect().Wait();
                    this.UpdateID();
                }
                else
                {
                    progress?.Report(new ProgressReport() { CurrentProgress = 2, TotalProgress = _MAX_PROGRESS, ProgressMessage = "Program support firmware..." });

                    // Unprotect, erase all, refresh ProcessorID, then write and start the support
                    // image within the 2 to 22 percent band.
                    this.Unprotect().Wait();
                    this.GlobalErase().Wait();
                    this.UpdateID();
                    this.ProgramAndStartSupportFirmware(progress, 2, 20);

                    progress?.Report(new ProgressReport() { CurrentProgress = 22, TotalProgress = _MAX_PROGRESS, ProgressMessage = "Read hardware specifications..." });
                    this.RequestHardwareDesignation();
                }
            }

            progress?.Report(new ProgressReport() { CurrentProgress = supportFwAlreadyRunning ? 5 : 25, TotalProgress = _MAX_PROGRESS, ProgressMessage = "Check compability..." });
            this.CheckCompatibility(this.IgnoreHardware);

            if (this._FirmwareDictionary.Count > 0)
            {
                progress?.Report(new ProgressReport() { CurrentProgress = supportFwAlreadyRunning ? 10 : 30, TotalProgress = _MAX_PROGRESS, ProgressMessage = "Reenter bootmode..." });

                try
                {
                    // Init and Get run again here, whichever firmware was running before the
                    // application is written.
                    this.Initialize().Wait();
                }
                catch (Exception ex)
                {
                    Core.WriteErrorToFile($"(ProcID {ProcessorID}) REENTER BOOTMODE", ErrorCode.UnreachablePort);
                    throw new BootException(ErrorCode.UnreachablePort, ex);
                }

                // Only the path that skipped the bootloader earlier still needs Unprotect; the
                // other path already ran it in both of its branches.
                if (supportFwAlreadyRunning)
                {
                    this.Unprotect().Wait();
                    this.GlobalErase().Wait();
                }
                else
                    this.GlobalErase().Wait();

                progress?.Report(new ProgressReport() { CurrentProgress = supportFwAlreadyRunning ? 15 : 35, TotalProgress = _MAX_PROGRESS, ProgressMessage = "Write application to memory..." });
                // This leaves room for the EEPROM steps. With 3 parameters it is max(100 - 7 - 3,
                // 75) = 90, so the application write spans 35 to 90 after loading the support
                // image, or 15 to 90 otherwise.
                currentProgress = Math.Max(_MAX_PROGRESS - 7 - this._BootloaderInfo.EEprom.DataRecList.Count, 75);
                this.CustomWriteMemory(this._FirmwareDictionary, progress, supportFwAlreadyRunning ? 15 : 35, supportFwAlreadyRunning ? currentProgress - 15 : currentProgress - 35);

                // When read protection is requested the application is not started here, so parity
                // stays Even until WriteEepromParam resets it.
                if (this._BootloaderInfo.System.ProcessorInformation.ReadProtectionLevel > 0)
                    this.Protect().Wait();
                else
                    this.StartApplication();

                // Five 100 ms steps raise currentProgress by 5 while the device boots.
                for (int i = 0; i < 5; i++)
                {
                    progress?.Report(new ProgressReport() { CurrentProgress = currentProgress, TotalProgress = _MAX_PROGRESS, ProgressMessage = "Boot..." });
                    currentProgress++;
                    System.Threading.Tasks.Task.Delay(100).Wait();
                }
            }

            progress?.Report(new ProgressReport() { CurrentProgress = currentProgress, TotalProgress = _MAX_PROGRESS, ProgressMessage = "Write eeprom..." });
            // The range up to 98 is split evenly between writing and verifying, with integer
            // division. From 95 each step gets (100 - 2 - 95) / 2 = 1. With no firmware in the
            // file, currentProgress is still 0 and each step gets 49.
            deltaProgress = (_MAX_PROGRESS - 2 - currentProgress) / 2;
            // Each EEPROM step runs on the thread pool and is waited for. Verify reads
            // currentProgress after it has been advanced past the write band.
            System.Threading.Tasks.Task.Run(() => this.WriteEepromParam(progress, currentProgress, deltaProgress)).Wait();
            currentProgress += deltaProgress;

            progress?.Report(new ProgressReport() { CurrentProgress = currentProgress, TotalProgress = _MAX_PROGRESS, ProgressMessage = "Check eeprom..." });
            System.Threading.Tasks.Task.Run(() => this.VerifyEepromParam(progress, currentProgress, deltaProgress)).Wait();

            // The restart request is sent only when there were parameters and SuppressReset is
            // off.
            if (this._BootloaderInfo.EEprom.DataRecList.Count > 0 && !this.SuppressReset)
                this.RestartApplication();

            this.ReturnCode = ErrorCode.OK;
        }

        /// <summary>
        /// Erases the whole flash with whichever erase command Get reported, using ERASE when it is
        /// listed. For EXT_ERASE the method depends on ProcessorID, fetched first if it is still 0.
        /// Two IDs use the global special code, two others use an explicit page list, and any other
        /// ID throws, as does a device listing neither command.
        /// </summary>
        public async System.Threading.Tasks.Task GlobalErase()
        {
            if (this._Commands.Contains(STM32Cmds.ERASE))
                await this.EraseSpecial(STM32EraseMode.GLOBAL);
            else if (this._Commands.Contains(STM32Cmds.EXT_ERASE))
            {
                if (this.ProcessorID == 0)
                    this.UpdateID();

                if (this.ProcessorID == 0x440 ||
                    this.ProcessorID == 0x448)
                    await this.ExtendedEraseSpecial(STM32ExtendedEraseMode.GLOBAL);
                else if (this.ProcessorID == 0x425)
                    await this.ExtendedMassErase_L010C6();
                else if (this.ProcessorID == 0x417)
                    await this.ExtendedMassErase_L051C8();
                else
                    throw new BootException("Command not supported");
            }
            else
                throw new BootException("Command not supported");
        }
    }
}
