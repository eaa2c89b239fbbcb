// Stand-in for the STM32 device, not the real one: a pseudo-terminal whose master side answers as
// ST's USART bootloader and, after Go or the reset after Readout Protect, as the support firmware
// ("RI", "We", "RE", "CR"). Point Core.ComPort at PortName. Needs libptymodem.so preloaded (see
// ptymodem.c) so that SerialPort.RtsEnable works on the pty.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Zalretec.Bootloader.Stubs
{
    public sealed class Stm32DeviceStandIn : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const byte ACK = 0x79;
        private const byte NACK = 0x1F;
        private const uint PageSize = 0x80;

        private readonly int _Master;
        private readonly int _Slave;
        private readonly Thread _Thread;
        private readonly List<string> _Commands = new List<string>();
        private readonly byte[] _Buffer = new byte[4096];
        private int _BufferStart;
        private int _BufferEnd;
        private volatile bool _Stopped;
        private bool _Synced;

        public Stm32DeviceStandIn(bool firmwareRunning = false)
        {
            this.FirmwareRunning = firmwareRunning;
            this._Master = posix_openpt(O_RDWR | O_NOCTTY);
            byte[] name = new byte[128];
            if (this._Master < 0 || grantpt(this._Master) != 0 || unlockpt(this._Master) != 0 || ptsname_r(this._Master, name, (IntPtr)name.Length) != 0)
                throw new InvalidOperationException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());

            this.PortName = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            // Kept open, so the tool can close and reopen the port without the master seeing a hang-up.
            this._Slave = open(this.PortName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(this._Slave, termios);
            cfmakeraw(termios);
            tcsetattr(this._Slave, 0, termios);

            this._Thread = new Thread(this.Serve) { IsBackground = true };
            this._Thread.Start();
        }

        public string PortName { get; }

        public ushort ProcessorId { get; set; } = 0x440;

        public ushort RevisionId { get; set; } = 0x1001;

        public int HardwareId { get; set; } = 7;

        public int HardwareIndex { get; set; } = 2;

        /// <summary>0x43 (Erase) or 0x44 (Extended Erase), as Get reports it.</summary>
        public byte EraseCommand { get; set; } = 0x43;

        /// <summary>Faults a test may set: an EEPROM read-back that differs, or one with a bad checksum.</summary>
        public bool CorruptReadBack { get; set; }

        public bool BadReadBackChecksum { get; set; }

        /// <summary>A device that answers nothing at all.</summary>
        public bool PoweredOff { get; set; }

        public bool FirmwareRunning { get; private set; }

        public SortedDictionary<uint, byte> Flash { get; } = new SortedDictionary<uint, byte>();

        public byte[] Eeprom { get; } = new byte[256];

        public int Restarts { get; private set; }

        public List<string> Commands
        {
            get { lock (this._Commands) return new List<string>(this._Commands); }
        }

        public void Dispose()
        {
            this._Stopped = true;
            this._Thread.Join();
            close(this._Slave);
            close(this._Master);
        }

        private void Log(string command)
        {
            lock (this._Commands)
                this._Commands.Add(command);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    byte b = this.ReadByte();
                    if (this.PoweredOff)
                        continue;
                    // The tool resets the device through RTS, which a pty cannot carry: a sync byte
                    // while no frame is pending stands for that reset followed by the sync.
                    if (b == 0x7F)
                        this.ResetIntoBootloader();
                    else if (this.FirmwareRunning)
                        this.ServeFirmware(b);
                    else if (this._Synced)
                        this.ServeBootloader(b);
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void ResetIntoBootloader()
        {
            this.FirmwareRunning = false;
            this._Synced = true;
            this.Send(ACK);
        }

        private void Reset(bool runFirmware)
        {
            this.FirmwareRunning = runFirmware;
            this._Synced = false;
        }

        private void ServeBootloader(byte command)
        {
            byte complement = this.ReadByte();
            if (command == 0x00 && complement == 0x7F)
            {
                // A lone 0x00 at 4800 baud, then the sync: Init's reset.
                this.ResetIntoBootloader();
                return;
            }

            if (complement != (byte)~command)
            {
                this.Send(NACK);
                return;
            }

            uint address;
            switch (command)
            {
                case 0x00:
                    this.Log("Get");
                    // The Get reply is fixed apart from the erase command: version 0x31 and the
                    // same command list whatever the processor ID, where a real device's list
                    // depends on its family.
                    this.Send(ACK, 11, 0x31, 0x00, 0x01, 0x02, 0x11, 0x21, 0x31, this.EraseCommand, 0x63, 0x73, 0x82, 0x92, ACK);
                    break;
                case 0x02:
                    this.Log("GetID");
                    this.Send(ACK, 1, (byte)(this.ProcessorId >> 8), (byte)this.ProcessorId, ACK);
                    break;
                case 0x11:
                    this.Send(ACK);
                    if (!this.ReadAddress(out address))
                        return;
                    byte count = this.ReadByte();
                    if (this.ReadByte() != (byte)~count)
                    {
                        this.Send(NACK);
                        return;
                    }
                    this.Log("Read 0x" + address.ToString("X8") + " " + (count + 1));
                    this.Send(ACK);
                    // Unwritten addresses read as 0xFF, as erased flash does; the stub keeps no
                    // protection state, so reads succeed even after ReadoutProtect, where a real
                    // protected device answers NACK.
                    this.Send(Enumerable.Range(0, count + 1).Select(i => this.Flash.TryGetValue(address + (uint)i, out byte value) ? value : (byte)0xFF).ToArray());
                    break;
                case 0x21:
                    this.Send(ACK);
                    if (!this.ReadAddress(out address))
                        return;
                    this.Log("Go 0x" + address.ToString("X8"));
                    // Any address is accepted and only the mode flag changes; no code runs from
                    // the given address.
                    this.FirmwareRunning = true;
                    break;
                case 0x31:
                    this.Send(ACK);
                    if (!this.ReadAddress(out address))
                        return;
                    byte[] data = this.ReadBytes(this.ReadByte() + 1);
                    if (this.ReadByte() != data.Aggregate((byte)(data.Length - 1), (x, y) => (byte)(x ^ y)))
                    {
                        this.Send(NACK);
                        return;
                    }
                    this.Log("Write 0x" + address.ToString("X8") + " " + data.Length);
                    for (int i = 0; i < data.Length; i++)
                        this.Flash[address + (uint)i] = data[i];
                    this.Send(ACK);
                    break;
                case 0x43 when this.EraseCommand == 0x43:
                    this.Send(ACK);
                    this.Erase(this.ReadBytes(1), 1);
                    break;
                case 0x44 when this.EraseCommand == 0x44:
                    this.Send(ACK);
                    this.Erase(this.ReadBytes(2), 2);
                    break;
                case 0x73:
                case 0x92:
                    this.Log(command == 0x73 ? "WriteUnprotect" : "ReadoutUnprotect");
                    this.Send(ACK);
                    if (command == 0x92)
                        this.Flash.Clear();
                    this.Send(ACK);
                    this.Reset(false);
                    break;
                case 0x82:
                    this.Log("ReadoutProtect");
                    this.Send(ACK, ACK);
                    // Readout protection is only logged; the device then answers as running
                    // firmware without recording the protection level.
                    this.Reset(true);
                    break;
                default:
                    this.Send(NACK);
                    break;
            }
        }

        /// <summary>
        /// Erase (width 1) and Extended Erase (width 2): N-1, then N page numbers and the XOR of
        /// every byte sent; or a special code and its checksum (0xFF 0x00 for Erase's global).
        /// </summary>
        private void Erase(byte[] count, int width)
        {
            int n = width == 1 ? count[0] : (count[0] << 8) | count[1];
            string name = width == 1 ? "Erase" : "ExtendedErase";
            byte[] pages = n >= (width == 1 ? 0xFF : 0xFFF0) ? new byte[0] : this.ReadBytes((n + 1) * width);
            byte checksum = count.Concat(pages).Aggregate((byte)(width == 1 && pages.Length == 0 ? 0xFF : 0), (x, y) => (byte)(x ^ y));

            if (this.ReadByte() != checksum || (pages.Length == 0 && n != (width == 1 ? 0xFF : 0xFFFF)))
            {
                this.Send(NACK);
                return;
            }

            if (pages.Length == 0)
            {
                this.Log(name + " " + n.ToString("X"));
                this.Flash.Clear();
            }
            else
            {
                this.Log(name + " " + (n + 1) + " pages");
                for (int i = 0; i < pages.Length; i += width)
                {
                    // Pages are a fixed 0x80 bytes from 0x08000000 whatever the processor ID, so
                    // page 2 clears 0x08000100 to 0x0800017F.
                    uint start = 0x0800_0000 + (uint)(width == 1 ? pages[i] : (pages[i] << 8) | pages[i + 1]) * PageSize;
                    foreach (uint key in this.Flash.Keys.Where(key => key >= start && key < start + PageSize).ToList())
                        this.Flash.Remove(key);
                }
            }
            this.Send(ACK);
        }

        private bool ReadAddress(out uint address)
        {
            byte[] bytes = this.ReadBytes(5);
            address = (uint)((bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3]);
            bool good = (bytes[0] ^ bytes[1] ^ bytes[2] ^ bytes[3]) == bytes[4];
            this.Send(good ? ACK : NACK);
            return good;
        }

        private void ServeFirmware(byte first)
        {
            if (first != 'R' && first != 'W' && first != 'C')
                return;

            byte second = this.ReadByte();
            if (first == 'R' && second == 'I' && this.ReadByte() == 0x0D)
            {
                this.Log("RI");
                string text = string.Format("{0:X4} {1:X4} {2} {3}", this.ProcessorId, this.RevisionId, this.HardwareId, this.HardwareIndex).PadRight(20);
                this.SendFrame(new byte[] { (byte)'R', (byte)'I', 0x0D }.Concat(Encoding.ASCII.GetBytes(text)).ToArray(), false);
            }
            else if (first == 'R' && second == 'E' && this.ReadByte() == 0x0D)
            {
                this.Log("RE");
                byte[] request = this.ReadBytes(2);
                byte[] reply = new byte[] { (byte)'R', (byte)'E', 0x0D }.Concat(this.Eeprom.Skip(request[0]).Take(request[1])).ToArray();
                if (this.CorruptReadBack)
                    reply[3] ^= 0xFF;
                this.SendFrame(reply, this.BadReadBackChecksum);
            }
            else if (first == 'W' && second == 'e' && this.ReadByte() == 0x0D)
            {
                this.Log("We");
                byte[] frame = new byte[] { (byte)'W', (byte)'e', 0x0D }.Concat(this.ReadBytes(7)).ToArray();
                bool good = frame.Sum(b => b) % 256 == 0;
                if (good)
                    Array.Copy(frame, 5, this.Eeprom, frame[3], frame[4]);
                this.Send((byte)'W', (byte)'e', 0x0D, good ? (byte)0x06 : (byte)0x15);
            }
            else if (first == 'C' && second == 'R' && this.ReadByte() == 0x0D)
            {
                this.Log("CR");
                this.Restarts++;
            }
        }

        /// <summary>
        /// The support firmware's frames end in the two's complement of their byte sum.
        /// </summary>
        private void SendFrame(byte[] frame, bool badChecksum)
        {
            // Adding 1 when badChecksum is set makes the frame sum to 1 mod 256, so CheckChecksum
            // rejects it.
            byte checksum = (byte)(-frame.Sum(b => b) + (badChecksum ? 1 : 0));
            this.Send(frame.Concat(new[] { checksum }).ToArray());
        }

        private byte ReadByte()
        {
            while (this._BufferStart == this._BufferEnd)
            {
                if (this._Stopped)
                    throw new ObjectDisposedException(nameof(Stm32DeviceStandIn));

                long[] pollFd = new long[] { (long)this._Master | (1L << 32) };
                if (poll(pollFd, (IntPtr)1, 50) > 0)
                {
                    int count = (int)read(this._Master, this._Buffer, (IntPtr)this._Buffer.Length);
                    this._BufferStart = 0;
                    this._BufferEnd = Math.Max(count, 0);
                }
            }

            return this._Buffer[this._BufferStart++];
        }

        private byte[] ReadBytes(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
                bytes[i] = this.ReadByte();
            return bytes;
        }

        private void Send(params byte[] bytes)
        {
            write(this._Master, bytes, (IntPtr)bytes.Length);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int ptsname_r(int fd, byte[] buffer, IntPtr length);

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        /// <summary>struct pollfd { int fd; short events; short revents; }, POLLIN = 1.</summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int poll(long[] fds, IntPtr count, int timeout);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int action, byte[] termios);
    }
}
