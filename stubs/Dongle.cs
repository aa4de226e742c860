// Stand-in for the USB BLE dongle (VID 0451, PID 16AA): it answers the library's HCI commands on a
// pseudo-terminal with the events that ../shared/dongle.md lists, for a list of peripherals that
// whoever creates it hands in. It registers its port in the registry stand-in, as Windows would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ZenneZa.Stubs
{
    public class Dongle : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern int poll(ref PollFd fd, uint count, int timeout);
        [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);

        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private static readonly ushort[,] gatt = {
            { 0x000E, 0x2800 }, { 0x000F, 0x2803 }, { 0x0010, 0xFFF1 }, { 0x0011, 0x2901 },
            { 0x0012, 0x2803 }, { 0x0013, 0xFFF4 }, { 0x0014, 0x2901 }, { 0x0015, 0x2902 } };

        private readonly (string Name, string Address)[] peripherals;
        private readonly int scanMilliseconds;
        private readonly int master, slave;
        private readonly string instance;
        private readonly Thread reader;
        private readonly List<byte[]> received = new List<byte[]>();
        private readonly object gate = new object();
        private volatile bool disposed;
        private Timer scan;
        private bool linked;
        private byte[] notificationSwitch = new byte[0];

        /// <summary>Peripherals are given by name and by address as the library shows it.</summary>
        public Dongle(int scanMilliseconds, params (string Name, string Address)[] peripherals)
        {
            this.peripherals = peripherals;
            this.scanMilliseconds = scanMilliseconds;
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo-terminal: " + Marshal.GetLastWin32Error());
            PortName = Marshal.PtrToStringAnsi(ptsname(master));
            // The slave stays open here too, so reads on the master do not fail while the
            // library's port is closed; raw mode, as a serial line.
            slave = open(PortName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            instance = Path.Combine(Path.GetTempPath(), "registry", "SYSTEM", "CurrentControlSet",
                "Enum", "USB", "VID_0451&PID_16AA", "pty" + master + "_" + Environment.ProcessId);
            Directory.CreateDirectory(Path.Combine(instance, "Device Parameters"));
            File.WriteAllText(Path.Combine(instance, "Device Parameters", "PortName"), PortName);

            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }

        public string PortName { get; }

        /// <summary>The command frames received so far.</summary>
        public byte[][] Received
        {
            get { lock (received) return received.ToArray(); }
        }

        /// <summary>Writes raw bytes to the library's port.</summary>
        public void Send(byte[] bytes)
        {
            lock (gate)
                write(master, bytes, bytes.Length);
        }

        /// <summary>The linked peripheral goes out of range.</summary>
        public void LosePeripheral()
        {
            lock (gate)
            {
                linked = false;
                Event(0x0606, 0x00, 0x00, 0x00, 0x08);
            }
        }

        public void Dispose()
        {
            disposed = true;
            reader.Join();
            lock (gate)
            {
                scan?.Dispose();
                scan = null;
            }
            close(slave);
            close(master);
            Directory.Delete(instance, true);
        }

        private void Read()
        {
            var bytes = new List<byte>();
            byte[] buffer = new byte[1024];
            var pollFd = new PollFd { fd = master, events = 1 };
            while (!disposed)
            {
                if (poll(ref pollFd, 1, 50) <= 0)
                    continue;
                nint count = read(master, buffer, buffer.Length);
                if (count <= 0)
                    continue;
                bytes.AddRange(buffer.Take((int)count));
                // A command is 01, the opcode (2), the parameter length (1), the parameters.
                while (bytes.Count >= 4 && bytes.Count >= bytes[3] + 4)
                {
                    byte[] frame = bytes.GetRange(0, bytes[3] + 4).ToArray();
                    bytes.RemoveRange(0, frame.Length);
                    lock (received)
                        received.Add(frame);
                    lock (gate)
                        Answer(BitConverter.ToUInt16(frame, 1), frame.Skip(4).ToArray());
                }
            }
        }

        private void Answer(ushort opcode, byte[] parameters)
        {
            byte status = 0x00;
            if (opcode == 0xFE05 && scan == null)
                status = 0x12;
            else if ((opcode == 0xFE0A || opcode == 0xFD84 || opcode == 0xFD92) && !linked)
                status = 0x14;
            Event(0x067F, status, (byte)opcode, (byte)(opcode >> 8), 0x00);
            if (status != 0x00)
                return;
            switch (opcode)
            {
                case 0xFE00:
                    // The init-done event always carries this fixed address and zeroed keys here,
                    // whereas a real dongle reports its own address.
                    Event(0x0600, 0x00, new byte[] { 0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0x1B, 0x00, 0x04 }
                        .Concat(new byte[32]).ToArray());
                    break;
                case 0xFE04:
                    // Every peripheral is reported at once, whatever scan parameters were sent,
                    // whereas a real dongle reports only what it hears during the scan.
                    foreach (var peripheral in peripherals)
                    {
                        byte[] name = new[] { (byte)(peripheral.Name.Length + 1), (byte)0x09 }
                            .Concat(Encoding.ASCII.GetBytes(peripheral.Name)).ToArray();
                        Information(0x00, peripheral.Address,
                            new byte[] { 0x02, 0x01, 0x06, 0x03, 0x02, 0xF0, 0xFF }.Concat(name).ToArray());
                        Information(0x04, peripheral.Address, name);
                    }
                    scan = new Timer(_ => { lock (gate) DiscoveryDone(); }, null, scanMilliseconds, Timeout.Infinite);
                    break;
                case 0xFE05:
                    DiscoveryDone();
                    break;
                case 0xFE09:
                    byte[] address = parameters.Skip(3).Take(6).ToArray();
                    if (!peripherals.Any(p => Address(p.Address).SequenceEqual(address)))
                        break;
                    linked = true;
                    Event(0x0605, 0x00, new byte[] { 0x00 }.Concat(address)
                        .Concat(new byte[] { 0x00, 0x00, 0x08, 0x00, 0x00, 0x00, 0xD0, 0x07, 0x00 }).ToArray());
                    Event(0x0607, 0x00, 0x00, 0x00, 0x50, 0x00, 0x00, 0x00, 0xD0, 0x07);
                    break;
                case 0xFE0A:
                    linked = false;
                    Event(0x0606, 0x00, 0x00, 0x00, 0x16);
                    break;
                case 0xFD84:
                    // At most five pairs a response: what fits a 23-byte ATT MTU.
                    for (int first = 0; first < gatt.GetLength(0); first += 5)
                    {
                        var pdu = new List<byte> { 0x00, 0x00, 0x00, 0x01 };
                        for (int i = first; i < Math.Min(first + 5, gatt.GetLength(0)); i++)
                            pdu.AddRange(BitConverter.GetBytes(gatt[i, 0]).Concat(BitConverter.GetBytes(gatt[i, 1])));
                        pdu[2] = (byte)(pdu.Count - 3);
                        Event(0x0505, 0x00, pdu.ToArray());
                    }
                    Event(0x0505, 0x1A, 0x00, 0x00, 0x00);
                    break;
                case 0xFD92:
                    ushort handle = BitConverter.ToUInt16(parameters, 2);
                    byte[] value = parameters.Skip(4).ToArray();
                    if (handle == 0x0015)
                        notificationSwitch = value;
                    else if (handle != 0x0010)
                    {
                        Event(0x0501, 0x00, 0x00, 0x00, 0x04, 0x12, (byte)handle, (byte)(handle >> 8), 0x03);
                        break;
                    }
                    Event(0x0513, 0x00, 0x00, 0x00, 0x00);
                    if (handle == 0x0010 && notificationSwitch.SequenceEqual(new byte[] { 0x01, 0x00 }))
                        Event(0x051B, 0x00, new byte[] { 0x00, 0x00, (byte)(value.Length + 2), 0x13, 0x00 }
                            .Concat(value).ToArray());
                    break;
            }
        }

        private void DiscoveryDone()
        {
            if (scan == null)
                return;
            scan.Dispose();
            scan = null;
            var payload = new List<byte> { (byte)peripherals.Length };
            foreach (var peripheral in peripherals)
                payload.AddRange(new byte[] { 0x00, 0x00 }.Concat(Address(peripheral.Address)));
            Event(0x0601, 0x00, payload.ToArray());
        }

        private void Information(byte eventType, string address, byte[] data)
        {
            Event(0x060D, 0x00, new byte[] { eventType, 0x00 }.Concat(Address(address))
                .Concat(new byte[] { 0xC5, (byte)data.Length }).Concat(data).ToArray());
        }

        /// <summary>An address as the library shows it (11:22:33:44:55:66), low byte first.</summary>
        private static byte[] Address(string address)
        {
            return address.Split(':').Reverse().Select(part => Convert.ToByte(part, 16)).ToArray();
        }

        /// <summary>04 FF, the length of what follows it, the event code, the status, the payload.</summary>
        private void Event(ushort code, byte status, params byte[] payload)
        {
            Send(new byte[] { 0x04, 0xFF, (byte)(payload.Length + 3), (byte)code, (byte)(code >> 8), status }
                .Concat(payload).ToArray());
        }
    }
}
