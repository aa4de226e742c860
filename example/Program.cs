using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ZenneZa.Stubs;

namespace ZenneZa.Example
{
    /// <summary>
    /// Runs the library on the stand-in dongle:
    /// dotnet run --project example -- "&lt;hex bytes&gt;" NAME=ADDRESS [NAME=ADDRESS ...]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: \"<hex bytes>\" NAME=ADDRESS [NAME=ADDRESS ...]");
                return 2;
            }
            // A token that is not hex makes Convert.ToByte throw, so "88 06 01" gives {0x88, 0x06,
            // 0x01}, and extra spaces are dropped.
            byte[] value = args[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
            // "LAMP=11:22:33:44:55:66" becomes ("LAMP", "11:22:33:44:55:66"); an argument without
            // '=' throws when p[1] is read.
            var peripherals = args.Skip(1).Select(a => a.Split('=')).Select(p => (p[0], p[1])).ToArray();

            // Both using declarations dispose at the end of Main in reverse order, so ble closes
            // its port before the dongle closes the pseudo-terminal.
            using var dongle = new Dongle(500, peripherals);
            Trace.Listeners.Add(new MyTraceListener());
            using var ble = new BlueTooth();
            string found = null;
            byte[] reply = null;
            var events = new ConcurrentQueue<(BlueCmdCode, byte)>();
            ble.DiscoveryChanged += (sender, name, address) =>
            {
                Console.WriteLine("DiscoveryChanged: " + name + " " + address);
                // Keeps the first address reported; later reports, including repeats of the same
                // peripheral, do not replace it.
                found ??= address;
            };
            ble.EventChanged += (sender, bleEvent, status) =>
            {
                Console.WriteLine("EventChanged: " + bleEvent + " status " + status.ToString("X2"));
                events.Enqueue((bleEvent, status));
            };
            // Events are never dequeued, so this holds once any matching event has arrived, not
            // just the latest one.
            bool Seen(BlueCmdCode bleEvent, byte status) => events.Contains((bleEvent, status));
            ble.DataChanged += (sender, data, handle) =>
            {
                Console.WriteLine("DataChanged: handle " + handle.ToString("X4") + ": " + Tools.ByteToHex(data));
                reply = data;
            };

            ble.InitPort();
            Console.WriteLine("ComList: [" + string.Join(", ", ble.ComList) + "] SerialPortIsOpen: " + ble.SerialPortIsOpen);
            // InitPort does not list a pseudo-terminal (see InitPortTests), so its path is added
            // before OpenDev picks from ComList.
            ble.ComList.Add(dongle.PortName);
            ble.OpenDev();
            Console.WriteLine("OpenDev " + dongle.PortName + ": SerialPortIsOpen: " + ble.SerialPortIsOpen);
            if (!Wait(() => Seen(BlueCmdCode.DeviceInitDone, 0), "device init done"))
                return 1;
            ble.Discovery();
            // A scan that ends with no DiscoveryChanged leaves found null and also fails.
            if (!Wait(() => Seen(BlueCmdCode.DeviceDiscoveryDone, 0), "discovery done") || found == null)
                return 1;
            ble.ConnectDev(found);
            if (!Wait(() => Seen(BlueCmdCode.FindInfoRsp, 0x1A), "the write handle"))
                return 1;
            Console.WriteLine("Connected to " + found + ": IsConnect " + ble.IsConnect + "; write handle found");
            ble.SendBleByte(value);
            if (!Wait(() => reply != null, "the value to come back"))
                return 1;
            // The second byte of a command frame is its opcode's low byte; Last throws if no such
            // frame was received.
            Console.WriteLine("The dongle received: " + Tools.ByteToHex(dongle.Received.Last(f => f[1] == 0x92)));
            ble.DisConnectDev();
            if (!Wait(() => Seen(BlueCmdCode.TerminateLink, 0), "terminate link"))
                return 1;
            ble.ColseDev();
            Console.WriteLine("Closed: SerialPortIsOpen: " + ble.SerialPortIsOpen);
            return 0;
        }

        /// <summary>Waits at most five seconds for the condition to hold.</summary>
        static bool Wait(Func<bool> done, string what)
        {
            // SpinUntil polls done until it returns true or 5000 ms pass.
            if (SpinWait.SpinUntil(done, 5000))
                return true;
            Console.WriteLine("Timed out waiting for " + what);
            return false;
        }
    }
}
