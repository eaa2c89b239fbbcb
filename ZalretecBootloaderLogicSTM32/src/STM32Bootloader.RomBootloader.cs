/*
 * Drives a chip's built-in serial bootloader. Each command method builds a byte frame, writes it
 * in stages, reads a one-byte reply after each acknowledged stage, and throws BootException when
 * that byte is not ACK. Init puts the port into the bootloader's framing and syncs. Get then fills
 * _Commands, which Go, Unprotect, ReadMemory, WriteMemory, ErasePage, Protect and GlobalErase
 * check before acting, so Initialize (Init then Get) has to run first. ReadMemory and WriteMemory
 * split transfers into Read and Write calls of at most 256 bytes, with progress and cancellation.
 * All replies arrive through SerialRead, and frames are protected by the XOR checksum helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading.Tasks;
using Zalretec.Bootloader.Model;
using System.Threading;

namespace Zalretec.Bootloader.Logic.STM32
{
    internal partial class STM32Bootloader : Bootloader
    {
        /// <summary>
        /// Command codes the device listed in its Get reply. It stays null until Get has run, so
        /// every method that calls Contains on it needs Initialize first.
        /// </summary>
        private List<STM32Cmds> _Commands;

        /// <summary>
        /// Re-syncs with the bootloader. It reopens the port at 4800 baud with 8 data bits, even
        /// parity and one stop bit, sends a zero byte and holds RTS high for 15 ms. It then
        /// restores the saved settings, sends the INIT byte and waits up to 2000 ms for ACK. Parity
        /// is not restored, so it stays Even afterwards; StartApplication and WriteEepromParam set
        /// it back to None.
        /// </summary>
        private async System.Threading.Tasks.Task Init()
        {
            byte[] ini = new byte[1] { (byte)STM32Cmds.INIT };
            byte[] ack = new byte[1];

            try
            {
                byte[] autobaud = new byte[1];

                if (this._Port.IsOpen)
                    this._Port.Close();

                System.Threading.Tasks.Task.Delay(50).Wait();

                // Baud rate, data bits and stop bits are saved so they can be put back after the
                // 4800-baud step; parity is not saved.
                int tmpBaud = this._Port.BaudRate;
                this._Port.BaudRate = 4800;

                int tmpCharSize = this._Port.DataBits;
                this._Port.DataBits = 8;

                var tmpStopBits = this._Port.StopBits;
                this._Port.StopBits = StopBits.One;

                this._Port.Parity = Parity.Even;

                this._Port.Open();

                this.SerialWrite(autobaud, 0, autobaud.Length);

                this._Port.RtsEnable = true;
                System.Threading.Tasks.Task.Delay(15).Wait();
                this._Port.RtsEnable = false;

                // The port is closed before the saved settings are written back, then reopened for
                // the INIT exchange.
                this._Port.Close();
                this._Port.BaudRate = tmpBaud;
                this._Port.DataBits = tmpCharSize;
                this._Port.StopBits = tmpStopBits;

                this._Port.Open();

                this.SerialWrite(ini, 0, ini.Length);
                // The INIT reply is given 2000 ms, twice _COM_TIMEOUT_MS. No reply at all surfaces
                // as TimeoutException from SerialRead, not as the NACK error below.
                await this.SerialRead(ack, 0, 1, 2000);

                if (ack[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile($"(ProcID {ProcessorID}) Init() rejected. Response: 0x" + ack[0].ToString("X2"), ErrorCode.UnreachablePort);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): Init() rejected. Response: 0x" + ack[0].ToString("X2"));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends GET with its checksum and reads ACK, a count byte N, then N + 2 more bytes. Only N
        /// = 11 is accepted, giving 13 bytes. The first is the version, the next 11 are command
        /// codes stored in _Commands, and the last byte is read but not stored.
        /// </summary>
        private async System.Threading.Tasks.Task Get()
        {
            byte[] tx = new byte[] { (byte)STM32Cmds.GET, 0x00 };
            // ComputeXORChecksum over one byte starts from 0xFF, so the checksum is the command
            // byte's bitwise complement.
            tx[1] = this.ComputeXORChecksum(tx, 0, 1);
            byte[] rx, tmp = new byte[1];
            int length;

            try
            {
                this.SerialWrite(tx, 0, tx.Length);

                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: Get() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): Get() rejected.");
                }

                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);
                length = tmp[0] + 2;

                if (length != 13)
                {
                    Core.WriteErrorToFile("Invalid length in Get()", ErrorCode.CommandRejected);
                    throw new BootException(ErrorCode.CommandRejected, "Invalid length in Get().");
                }

                rx = new byte[length];
                await this.SerialRead(rx, 0, rx.Length, _COM_TIMEOUT_MS);
            }
            catch (Exception)
            {
                throw;
            }

            // The version byte's two nibbles become major.minor, so 0x31 gives "3.1".
            this.Version = (rx[0] >> 4).ToString() + "." + (rx[0] & 0x0F).ToString();
            this._Commands = new List<STM32Cmds>();

            for (int i = 0x01; i < length - 1; i++)
                this._Commands.Add((STM32Cmds)rx[i]);
        }

        /// <summary>
        /// Sends GET_ID and reads ACK, then a count byte N; if that byte is itself ACK, it is
        /// skipped and the next byte is taken as N. N must be 1, giving three bytes. The first two
        /// form ProcessorID big-endian, so 0x04, 0x10 gives 0x0410, and the third byte is unused.
        /// </summary>
        private async System.Threading.Tasks.Task GetID()
        {
            byte[] tx = new byte[] { (byte)STM32Cmds.GET_ID, 0x00 };
            tx[1] = this.ComputeXORChecksum(tx, 0, 1);
            byte[] rx;

            try
            {
                this.SerialWrite(tx, 0, tx.Length);

                byte[] tmp = new byte[1];
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: GetID() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): GetID() rejected.");
                }

                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);
                if (tmp[0] == (byte)STM32Resps.ACK)
                    await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                int length = tmp[0] + 2;
                if (length != 3)
                {
                    Core.WriteErrorToFile("Invalid length in GetID()", ErrorCode.CommandRejected);
                    throw new BootException(ErrorCode.CommandRejected, "Invalid length in GetID().");
                }

                rx = new byte[length];
                await this.SerialRead(rx, 0, rx.Length, _COM_TIMEOUT_MS);
            }
            catch (Exception)
            {
                throw;
            }

            this.ProcessorID = (ushort)((rx[0] << 8) | rx[1]);
        }

        /// <summary>
        /// Reads length bytes at address into buf at offset, in three acknowledged stages: command
        /// plus checksum, four big-endian address bytes plus checksum, then length minus one plus
        /// its complement. Only length - 1 fits in tx[7], so length must be 1 to 256; ReadMemory
        /// keeps its chunks in that range.
        /// </summary>
        private async System.Threading.Tasks.Task Read(uint address, byte[] buf, int offset, int length)
        {
            byte[] tx = new byte[] { (byte)STM32Cmds.READ, 0, 0, 0, 0, 0, 0, 0, 0 };
            byte[] tmp = new byte[1];

            // RM0090, PM0214, PM0215, 2.3.4, Read Memory. UM1634, section 5.3.3, Read memory
            tx[1] = this.ComputeXORChecksum(tx, 0, 1);
            tx[2] = (byte)((address >> 24) & 0xFF);
            tx[3] = (byte)((address >> 16) & 0xFF);
            tx[4] = (byte)((address >> 8) & 0xFF);
            tx[5] = (byte)((address >> 0) & 0xFF);
            // ComputeXORChecksum starts from 0xFF, so negating it leaves the plain XOR of the four
            // address bytes; for 0x08000000 that is 0x08.
            tx[6] = (byte)~this.ComputeXORChecksum(tx, 2, 4);
            // For a 256-byte read tx[7] is 0xFF, and tx[8], its complement, is 0x00.
            tx[7] = (byte)(length - 1);
            tx[8] = this.ComputeXORChecksum(tx, 7, 1);

            try
            {
                this.SerialWrite(tx, 0, 2);

                // 2.3.4, B. He sends the Read Memory command (RM, PM) / 5.3.3/4 first step (UM)
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);
                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: Read() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): Read() rejected.");
                }

                // 2.3.4, C. said tool sends address plus checksum (RM, PM) / 5.3.4/5 second & third step (UM)
                this.SerialWrite(tx, 2, 5);

                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);
                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Address rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Address rejected.");
                }

                // 2.3.4, E. said tool sends number of bytes to be received (minus one) plus checksum (RM, PM) / 5.3.5 (UM)
                this.SerialWrite(tx, 7, 2);

                // memory device sends acknowledge (ACK) byte in case number of bytes and checksum are correct (RM, PM)
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);
                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Size rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Size rejected.");
                }

                // memory device sends the N+1 data bytes (RM, PM)
                await this.SerialRead(buf, offset, length, _COM_TIMEOUT_MS);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Makes the device jump to address. It first checks that GO is in _Commands, then sends
        /// the command and the big-endian address with its XOR checksum, each needing ACK. Nothing
        /// more is read; StartApplication calls this with the flash start.
        /// </summary>
        private async System.Threading.Tasks.Task Go(uint address)
        {
            if (!this._Commands.Contains(STM32Cmds.GO))
            {
                Core.WriteErrorToFile("Command Go() not supported", ErrorCode.ComError);
                throw new BootException(ErrorCode.ComError, "Command Go() not supported.");
            }

            byte[] tx = new byte[] { (byte)STM32Cmds.GO, 0, 0, 0, 0, 0, 0 };
            byte[] tmp = new byte[1];

            // RM0090 & PM0214 & PM0215, 2.3.5, Go (UM)
            tx[1] = this.ComputeXORChecksum(tx, 0, 1);
            tx[2] = (byte)((address >> 24) & 0xFF);
            tx[3] = (byte)((address >> 16) & 0xFF);
            tx[4] = (byte)((address >> 8) & 0xFF);
            tx[5] = (byte)((address >> 0) & 0xFF);
            tx[6] = (byte)~this.ComputeXORChecksum(tx, 2, 4);

            try
            {
                this.SerialWrite(tx, 0, 2);

                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);
                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: Go() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): Go() rejected.");
                }

                this.SerialWrite(tx, 2, 5);

                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);
                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Address rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Address rejected.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes length bytes of data from offset to address. The command and address stages each
        /// need ACK. Then the count minus one, the data and the checksum go out back to back, and a
        /// single ACK covers all three. length must be 1 to 256, as in Read.
        /// </summary>
        private async System.Threading.Tasks.Task Write(uint address, byte[] data, int offset, int length)
        {
            byte[] tx = new byte[] { (byte)STM32Cmds.WRITE, 0, 0, 0, 0, 0, 0, 0, 0 };
            byte[] tmp = new byte[1];

            // RM0090, PM0214, PM0215, 2.3.6, Write Memory. UM1634, section 5.3.4, Write memory
            tx[1] = this.ComputeXORChecksum(tx, 0, 1);
            tx[2] = (byte)((address >> 24) & 0xFF);
            tx[3] = (byte)((address >> 16) & 0xFF);
            tx[4] = (byte)((address >> 8) & 0xFF);
            tx[5] = (byte)((address >> 0) & 0xFF);
            tx[6] = (byte)~this.ComputeXORChecksum(tx, 2, 4);
            tx[7] = (byte)(length - 1);
            // Negating ComputeXORChecksum of the data, XORed with tx[7], leaves the plain XOR of
            // the count byte and every data byte. For data 0x01, 0x02, tx[7] is 0x01 and the
            // checksum is 0x01 ^ 0x01 ^ 0x02 = 0x02.
            tx[8] = (byte)~(this.ComputeXORChecksum(data, offset, length) ^ tx[7]);

            try
            {
                this.SerialWrite(tx, 0, 2);

                // 2.3.6, B. He sends the Write Memory command (RM, PM) / 5.3.4/5 first step (UM)
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);
                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: Write() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): Write() rejected.");
                }

                // 2.3.6, C. said tool sends address plus checksum (RM, PM) / 5.3.5/6 second & third step (UM)
                this.SerialWrite(tx, 2, 5);
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);
                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Address rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Address rejected.");
                }

                // said tool sends number of bytes to be written (minus one), the N+1 data bytes plus the corresponding checksum
                this.SerialWrite(tx, 7, 1);
                this.SerialWrite(data, offset, length);
                // No reply is read between these three writes; the only ACK for this stage is read
                // after the checksum.
                this.SerialWrite(tx, 8, 1);

                // All data received acknowledge by sending ACK or NACK (if any error occurred) back to the host
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);
                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Data rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Data rejected.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Erases one page with ERASE. After the command's ACK it sends a count byte of 0 (one
        /// page), the page number and their XOR checksum, and needs a second ACK. Only the low 8
        /// bits of pageNumber are sent.
        /// </summary>
        private async System.Threading.Tasks.Task Erase(uint pageNumber)
        {
            byte[] tx = new byte[] { (byte)STM32Cmds.ERASE, 0, 0, 0, 0 };
            byte[] tmp = new byte[1];

            // RM0090, PM0214, PM0215, 2.3.7, Erase Memory. UM1634, section 5.3.6, Erase memory
            // OBS! Extended erase 2.3.8, PM0214, PM0215, and extended memory erase 5.3.7, UM1634
            tx[1] = this.ComputeXORChecksum(tx, 0, 1);
            tx[2] = 0x00;
            tx[3] = (byte)(pageNumber);
            // With tx[2] = 0 the negated checksum reduces to the page number itself, so page 5
            // gives 0x05.
            tx[4] = (byte)~this.ComputeXORChecksum(tx, 2, 2);

            try
            {
                // 2.3.7, B. He sends the Erase Memory command (RM, PM) / 5.3.6 step one (UM)
                this.SerialWrite(tx, 0, 2);
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: Erase() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): Erase() rejected.");
                }

                // 2.3.7, C. said tool sends the chosen sector or bank numbers (RM, PM) / 5.3.6/ 7 (UM) second step
                this.SerialWrite(tx, 2, 3);
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Page rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Page rejected.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends ERASE followed by a single special-mode byte and that byte's complement, with an
        /// ACK after each stage. It does not check _Commands itself; GlobalErase checks before
        /// choosing it.
        /// </summary>
        private async System.Threading.Tasks.Task EraseSpecial(STM32EraseMode mode)
        {
            byte[] tx = new byte[] { (byte)STM32Cmds.ERASE, 0, 0, 0 };
            byte[] tmp = new byte[1];

            // RM0090, PM0214, PM0215, 2.3.7, Erase Memory. UM1634, section 5.3.6, Erase memory
            // OBS! Extended erase 2.3.8, PM0214, PM0215, and extended memory erase 5.3.7, UM1634
            tx[1] = this.ComputeXORChecksum(tx, 0, 1);
            tx[2] = (byte)mode;
            // Here the XOR checksum is not negated, so it is the complement of the mode byte,
            // unlike the page form in Erase.
            tx[3] = this.ComputeXORChecksum(tx, 2, 1);

            try
            {
                // 2.3.7, B. He sends the Erase Memory command (RM, PM) / 5.3.6 step one (UM)
                this.SerialWrite(tx, 0, 2);
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: EraseSpecial() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): EraseSpecial() rejected.");
                }

                // 2.3.7, C. said tool sends the chosen sector or bank numbers (RM, PM) / 5.3.6/ 7 (UM) second step
                this.SerialWrite(tx, 2, 2);
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Special code rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Special code rejected.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Erases one page with EXT_ERASE: a two-byte count of 0 (one page), the page number as two
        /// big-endian bytes, and an XOR checksum. Bits of pageNumber above 16 are dropped. The
        /// final ACK is given 3000 ms.
        /// </summary>
        private async System.Threading.Tasks.Task ExtendedErase(uint pageNumber)
        {
            byte[] tx = new byte[] { (byte)STM32Cmds.EXT_ERASE, 0, 0, 0, 0, 0, 0 };
            byte[] tmp = new byte[1];

            // RM0090, PM0214, PM0215, 2.3.8, Erase Memory. UM1634, section 5.3.7, Extended memory erase
            // OBS! Extended erase 2.3.8, PM0214, PM0215, and extended memory erase 5.3.7, UM1634
            tx[1] = this.ComputeXORChecksum(tx, 0, 1);
            tx[2] = 0x00;
            tx[3] = 0x00;

            tx[4] = (byte)(pageNumber >> 8);
            tx[5] = (byte)(pageNumber);
            // The XOR range also covers tx[6], but that byte is still zero here. The result is
            // therefore the XOR of tx[2] to tx[5]; page 0x0102 gives 0x03.
            tx[6] = (byte)~this.ComputeXORChecksum(tx, 2, 5);

            try
            {
                // 2.3.7, B. He sends the Erase Memory command (RM, PM) / 5.3.6 step one (UM)
                this.SerialWrite(tx, 0, 2);
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: ExtendedErase() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): ExtendedErase() rejected.");
                }

                // 2.3.7, C. said tool sends the chosen sector or bank numbers (RM, PM) / 5.3.6/ 7 (UM) second step
                this.SerialWrite(tx, 2, 5);
                await this.SerialRead(tmp, 0, 1, 3000);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Page rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Page rejected.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends EXT_ERASE followed by the 16-bit mode code, high byte first, and the XOR of those
        /// two bytes. The final ACK may take up to 10000 ms.
        /// </summary>
        private async System.Threading.Tasks.Task ExtendedEraseSpecial(STM32ExtendedEraseMode mode)
        {
            byte[] tx = new byte[] { (byte)STM32Cmds.EXT_ERASE, 0, 0, 0, 0 };
            byte[] tmp = new byte[1];

            // RM0090, PM0214, PM0215, 2.3.8, Erase Memory. UM1634, section 5.3.7, Extended memory erase
            // OBS! Extended erase 2.3.8, PM0214, PM0215, and extended memory erase 5.3.7, UM1634
            tx[1] = this.ComputeXORChecksum(tx, 0, 1);
            tx[2] = (byte)(((uint)mode >> 8) & 0xFF); // HI8
            tx[3] = (byte)(((uint)mode >> 0) & 0xFF); // LO8
            tx[4] = (byte)~this.ComputeXORChecksum(tx, 2, 2);

            try
            {
                // 2.3.7, B. He sends the Erase Memory command (RM, PM) / 5.3.6 step one (UM)
                this.SerialWrite(tx, 0, 2);
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: ExtendedEraseSpecial() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): ExtendedEraseSpecial() rejected.");
                }

                // 2.3.7, C. said tool sends the chosen sector or bank numbers (RM, PM) / 5.3.6/ 7 (UM) second step
                this.SerialWrite(tx, 2, 3);
                await this.SerialRead(tmp, 0, 1, 10000);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Special code rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Special code rejected.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Erases pages 0 to pageCount by listing every page in one EXT_ERASE frame. pageCount is
        /// 0x8000 / 0x80 - 1 = 255. tx1 therefore holds the count 0x00FF, 256 big-endian page
        /// numbers 0 to 255 and a checksum: 2 + 512 + 1 = 515 bytes. The final ACK gets 5000 ms.
        /// </summary>
        private async System.Threading.Tasks.Task ExtendedMassErase_L010C6()
        {
            uint pageCount = ((0x8000 / 0x80) - 1);
            byte[] tx0 = new byte[] { (byte)STM32Cmds.EXT_ERASE, 0 };
            byte[] tmp = new byte[1];
            tx0[1] = this.ComputeXORChecksum(tx0, 0, 1);

            byte[] tx1 = new byte[(2 + (((pageCount + 1) * 2) + 1))];
            tx1[0] = (byte)(pageCount >> 8);
            tx1[1] = (byte)(pageCount);

            // i runs from 2 to tx1.Length - 3 in steps of 2, with k = i / 2 - 1. So i = 2 writes
            // page 0, i = 512 writes page 255, and the last byte is left for the checksum.
            for (int i = 2; i <= tx1.Length - 3; i += 2)
            {
                int k = ((i / 2) - 1);
                tx1[i] = (byte)(k >> 8);
                tx1[i + 1] = (byte)k;
            }

            // Negating ComputeXORChecksum gives the plain XOR of the count bytes and all
            // page-number bytes.
            tx1[(tx1.Length - 1)] = (byte)~this.ComputeXORChecksum(tx1, 0, tx1.Length - 1);

            try
            {
                this.SerialWrite(tx0, 0, 2);

                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);
                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: ExtendedMassErase_L010C6() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): ExtendedMassErase_L010C6() rejected.");
                }

                this.SerialWrite(tx1, 0, tx1.Length);

                await this.SerialRead(tmp, 0, 1, 5000);
                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Special code rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Special code rejected.");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Uses the same frame layout as ExtendedMassErase_L010C6, with pageCount = 0x10000 / 0x80
        /// - 1 = 511. The count goes out as 0x01 0xFF, followed by pages 0 to 511, for 2 + 1024 + 1
        /// = 1027 bytes.
        /// </summary>
        private async System.Threading.Tasks.Task ExtendedMassErase_L051C8()
        {
            uint pageCount = ((0x10000 / 0x80) - 1);
            byte[] tx0 = new byte[] { (byte)STM32Cmds.EXT_ERASE, 0 };
            byte[] tmp = new byte[1];
            tx0[1] = this.ComputeXORChecksum(tx0, 0, 1);

            byte[] tx1 = new byte[(2 + (((pageCount + 1) * 2) + 1))];
            tx1[0] = (byte)(pageCount >> 8);
            tx1[1] = (byte)(pageCount);

            for (int i = 2; i <= tx1.Length - 3; i += 2)
            {
                int k = ((i / 2) - 1);
                tx1[i] = (byte)(k >> 8);
                tx1[i + 1] = (byte)k;
            }

            tx1[(tx1.Length - 1)] = (byte)~this.ComputeXORChecksum(tx1, 0, tx1.Length - 1);

            try
            {
                this.SerialWrite(tx0, 0, 2);

                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);
                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: ExtendedMassErase_L051C8() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): ExtendedMassErase_L051C8() rejected.");
                }

                this.SerialWrite(tx1, 0, tx1.Length);

                await this.SerialRead(tmp, 0, 1, 5000);
                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Special code rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Special code rejected.");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Sends WR_UNPROTECT with a fixed second byte and expects two ACKs: one accepting the
        /// command and one after the operation finishes.
        /// </summary>
        private async System.Threading.Tasks.Task WriteUnprotect()
        {
            byte[] tx = new byte[2] { (byte)STM32Cmds.WR_UNPROTECT, 0x8C };
            byte[] tmp = new byte[1];

            try
            {
                this.SerialWrite(tx, 0, tx.Length);
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: WriteUnprotect() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): WriteUnprotect() rejected.");
                }

                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Write unprotect rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Write unprotect rejected.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same two-ACK exchange as WriteUnprotect, but for RD_UNPROTECT, and the second ACK is
        /// allowed 10000 ms.
        /// </summary>
        private async System.Threading.Tasks.Task ReadUnprotect()
        {
            byte[] tx = new byte[2] { (byte)STM32Cmds.RD_UNPROTECT, 0x6D };
            byte[] tmp = new byte[1];

            try
            {
                // UM1634, 5.3.10, command Read-Out Unprotect

                this.SerialWrite(tx, 0, tx.Length);
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: ReadUnprotect() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): ReadUnprotect() rejected.");
                }

                await this.SerialRead(tmp, 0, 1, 10000);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Write unprotect rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Write unprotect rejected.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Checks that both unprotect commands are in _Commands before sending either, so a device
        /// lacking one is left untouched. Read-out protection is removed first, then write
        /// protection. Init runs after each so the next command starts on a re-synced connection.
        /// _Commands is not refreshed here.
        /// </summary>
        private async System.Threading.Tasks.Task Unprotect()
        {
            if (!this._Commands.Contains(STM32Cmds.WR_UNPROTECT))
            {
                Core.WriteErrorToFile("Command WriteUnprotect() not supported", ErrorCode.ComError);
                throw new BootException(ErrorCode.ComError, "Command WriteUnprotect() not supported.");
            }

            if (!this._Commands.Contains(STM32Cmds.RD_UNPROTECT))
            {
                Core.WriteErrorToFile("Command ReadUnprotect() not supported", ErrorCode.ComError);
                throw new BootException(ErrorCode.ComError, "Command ReadUnprotect() not supported.");
            }

            await this.ReadUnprotect();

            await this.Init();

            await this.WriteUnprotect();

            await this.Init();
        }

        /// <summary>
        /// Reads size bytes from address in chunks of at most 256, advancing address, offset and
        /// the running total together; 600 bytes go as 256, 256 and 88. The running total is
        /// reported after each chunk. Cancellation is checked only between chunks; once requested,
        /// OperationCanceledException is thrown after the loop, leaving buf partly filled.
        /// </summary>
        private async System.Threading.Tasks.Task ReadMemory(uint address, byte[] buf, int offset, int size, IProgress<int> p, CancellationToken ct)
        {
            int totalBytesRead = 0;

            if (!(this._Commands.Contains(STM32Cmds.READ)))
            {
                Core.WriteErrorToFile("Command ReadMemory() not supported", ErrorCode.ComError);
                throw new BootException(ErrorCode.ComError, "Command ReadMemory() not supported.");
            }

            while (size > 0 && !ct.IsCancellationRequested)
            {
                int chunkSize = Math.Min(size, 256);
                await this.Read(address, buf, offset, chunkSize);

                size -= chunkSize;
                offset += chunkSize;
                address += (uint)chunkSize;
                totalBytesRead += chunkSize;

                p?.Report(totalBytesRead);
            }

            if (ct.IsCancellationRequested) { throw new OperationCanceledException("Read cancelled"); }
        }

        /// <summary>
        /// Writes in chunks of at most 256, like ReadMemory, but scales progress into
        /// startPercentage plus rangePercentage. With 512 bytes, start 10 and range 40, the first
        /// chunk reports 256 / 512 * 40 + 10 = 30 and the second 50. A cancel takes effect between
        /// chunks, so memory may be left partly written.
        /// </summary>
        private async System.Threading.Tasks.Task WriteMemory(uint address, byte[] buf, int offset, int size, IProgress<Zalretec.Windows.ProgressWindowProject.ProgressReport> progress, CancellationToken ct, int startPercentage = 0, int rangePercentage = _MAX_PROGRESS)
        {
            int totalBytesWritten = 0;
            int totalBytesToWrite = size;

            if (!this._Commands.Contains(STM32Cmds.WRITE))
            {
                Core.WriteErrorToFile("Command WriteMemory() not supported", ErrorCode.ComError);
                throw new BootException(ErrorCode.ComError, "Command WriteMemory() not supported.");
            }

            while (size > 0 && !ct.IsCancellationRequested)
            {
                int chunkSize = Math.Min(size, 256);
                await this.Write(address, buf, offset, chunkSize);

                size -= chunkSize;
                offset += chunkSize;
                address += (uint)chunkSize;
                totalBytesWritten += chunkSize;

                progress?.Report(new Zalretec.Windows.ProgressWindowProject.ProgressReport() { CurrentProgress = (int)(totalBytesWritten / (double)totalBytesToWrite * rangePercentage + startPercentage), TotalProgress = _MAX_PROGRESS });
            }

            if (ct.IsCancellationRequested) { throw new OperationCanceledException("Write cancelled"); }
        }

        /// <summary>
        /// Uses ERASE when both forms are listed and falls back to EXT_ERASE.
        /// </summary>
        private async System.Threading.Tasks.Task ErasePage(uint pageNumber)
        {
            if (this._Commands.Contains(STM32Cmds.ERASE))
                await this.Erase(pageNumber);
            else if (this._Commands.Contains(STM32Cmds.EXT_ERASE))
                await this.ExtendedErase(pageNumber);
            else
            {
                Core.WriteErrorToFile("Command ErasePage() not supported", ErrorCode.ComError);
                throw new BootException(ErrorCode.ComError, "Command ErasePage() not supported.");
            }
        }

        /// <summary>
        /// Init must precede Get, and every method that checks _Commands depends on this pair
        /// having run.
        /// </summary>
        private async System.Threading.Tasks.Task Initialize()
        {
            await this.Init();
            await this.Get();
        }

        /// <summary>
        /// After confirming RD_PROTECT is listed, sends it with its complement checksum and needs
        /// two ACKs: one for the command and one once the process is done.
        /// </summary>
        private async System.Threading.Tasks.Task Protect()
        {
            if (!this._Commands.Contains(STM32Cmds.RD_PROTECT))
            {
                Core.WriteErrorToFile("Command Protect() not supported", ErrorCode.ComError);
                throw new BootException(ErrorCode.ComError, "Command Protect() not supported.");
            }

            byte[] tx = new byte[] { (byte)STM32Cmds.RD_PROTECT, 0x00 };
            byte[] tmp = new byte[1];
            tx[1] = this.ComputeXORChecksum(tx, 0, 1);

            try
            {
                this.SerialWrite(tx, 0, tx.Length);
                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Command rejected: Protect() rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Command Rejected (NACK): Protect() rejected.");
                }

                await this.SerialRead(tmp, 0, 1, _COM_TIMEOUT_MS);

                if (tmp[0] != (byte)STM32Resps.ACK)
                {
                    Core.WriteErrorToFile("Process rejected", ErrorCode.ComError);
                    throw new BootException(ErrorCode.ComError, "Process Rejected");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads exactly count bytes into data at offset, looping because one ReadAsync may return
        /// fewer. The timeout applies to each ReadAsync separately, not to the whole read. An
        /// OperationCanceledException from the wrapped read becomes TimeoutException("Timeout"),
        /// which WriteEepromString matches by message.
        /// </summary>
        private async System.Threading.Tasks.Task SerialRead(byte[] data, int offset, int count, int timeout = _COM_TIMEOUT_MS)
        {
            System.IO.Stream baseStream = this._Port.BaseStream;
            int totalBytesRead = 0;

            while (totalBytesRead < count)
            {
                try
                {
                    int bytesRead = await STM32BootTimeout.WithTimeout(baseStream.ReadAsync(data, offset + totalBytesRead, count - totalBytesRead), timeout);
                    totalBytesRead += bytesRead;
                }
                catch (OperationCanceledException)
                {
                    throw new TimeoutException("Timeout");
                }
            }
        }

        /// <summary>
        /// Creates a new SerialPort at ComPort and Baudrate, with no parity and 8 data bits, only
        /// when no port is open, and then clears both buffers. An already open port is reused with
        /// whatever settings it has.
        /// </summary>
        private void Open()
        {
            if (!(this._Port?.IsOpen ?? false))
            {
                this._Port = new SerialPort(this.ComPort, this.Baudrate, Parity.None, 8);
                this._Port.Open();
                this._Port.DiscardInBuffer();
                this._Port.DiscardOutBuffer();
            }
        }

        private void Close()
        {
            if (this._Port != null && this._Port.IsOpen)
                this._Port.Close();
        }

        /// <summary>
        /// Returns 0xFF XOR every byte in the range, which is the complement of their plain XOR.
        /// One byte b gives ~b, and callers that need the plain XOR negate the result.
        /// </summary>
        private byte ComputeXORChecksum(byte[] data, int offset, int count)
        {
            byte ret = 0xFF;
            for (int i = offset; i < (count + offset); i++)
                ret ^= data[i];
            return ret;
        }

        /// <summary>
        /// Returns the two's complement of the byte sum, so the bytes plus the checksum add to 0
        /// modulo 256. For example, 0x10 and 0x20 give 0xD0, and 0x10 + 0x20 + 0xD0 = 0x100.
        /// </summary>
        private byte ComputeSUMChecksum(byte[] data, int offset, int count)
        {
            byte ret = 0;
            for (int i=offset; i < (count+offset); i++)
                ret += data[i];
            return (byte)(~ret + 1);
        }
    }
}
