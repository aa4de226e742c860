using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Xunit;
using ZenneZa.Stubs;

namespace ZenneZa.Tests
{
    /// <summary>
    /// What the library does, through BlueTooth on the stand-in dongle, opened as a program on Linux
    /// opens it: InitPort, the dongle's port put on ComList, OpenDev.
    /// </summary>
    public class BlueToothTests : IDisposable
    {
        private const string Lamp = "11:22:33:44:55:66", Gauge = "AA:BB:CC:DD:EE:01";
        /// <summary>
        /// The 300 ms scan lets a discovery end by itself within a test's waits.
        /// </summary>
        private readonly Dongle dongle = new Dongle(300, ("LAMP", Lamp), ("GAUGE", Gauge));
        private readonly BlueTooth ble = new BlueTooth();
        private readonly ConcurrentQueue<(BlueCmdCode, byte)> events = new ConcurrentQueue<(BlueCmdCode, byte)>();
        private readonly ConcurrentQueue<(string, string)> found = new ConcurrentQueue<(string, string)>();

        public BlueToothTests()
        {
            ble.EventChanged += (sender, bleEvent, status) => events.Enqueue((bleEvent, status));
            ble.DiscoveryChanged += (sender, name, address) => found.Enqueue((name, address));
            ble.InitPort();
            ble.ComList.Add(dongle.PortName);
            ble.OpenDev();
            // The terminate-link request that follows init is refused: nothing is linked yet.
            Wait(() => Seen(BlueCmdCode.ExtentionCommandStatus, 0x14), "init and its terminate link");
        }

        public void Dispose()
        {
            ble.Dispose();
            dongle.Dispose();
        }

        private bool Seen(BlueCmdCode bleEvent, byte status) => events.Contains((bleEvent, status));

        private static void Wait(Func<bool> done, string what)
        {
            Assert.True(SpinWait.SpinUntil(done, 5000), "timed out waiting for " + what);
        }

        /// <summary>
        /// Reads bytes 1 and 2 of each received frame as its opcode, low byte first; the first two
        /// entries are always the init pair from the constructor.
        /// </summary>
        private ushort[] Sent() => dongle.Received.Select(frame => BitConverter.ToUInt16(frame, 1)).ToArray();

        /// <summary>Waits until the library has looked for its write handle after the nth link.</summary>
        private void WaitForWriteHandle(int links)
        {
            // Compares for an exact count, so a wait for 2 passes only after a second lookup, not
            // after the first.
            Wait(() => events.Count(e => e == (BlueCmdCode.FindInfoRsp, 0x1A)) == links, "the write handle");
        }

        [Fact]
        public void OpenDevInitsTheDongleThenTerminatesAnyLink()
        {
            Assert.True(ble.SerialPortIsOpen);
            // Opening the port sends exactly an init command and then a terminate-link command.
            Assert.Equal(new ushort[] { 0xFE00, 0xFE0A }, Sent());
            Assert.Equal(new[] { (BlueCmdCode.ExtentionCommandStatus, (byte)0), (BlueCmdCode.DeviceInitDone, (byte)0),
                (BlueCmdCode.ExtentionCommandStatus, (byte)0x14) }, events);
        }

        [Fact]
        public void DiscoveryReportsEachPeripheralFromBothLayoutsAndCanBeCancelled()
        {
            ble.Discovery();
            Assert.True(ble.isDiscoveryDev);
            Wait(() => Seen(BlueCmdCode.DeviceDiscoveryDone, 0), "discovery done");
            Assert.False(ble.isDiscoveryDev);
            // Each peripheral is reported twice, once for each report the dongle sends for it, in
            // the order the peripherals were given.
            Assert.Equal(new[] { ("LAMP", Lamp), ("LAMP", Lamp), ("GAUGE", Gauge), ("GAUGE", Gauge) }, found);

            ble.Discovery();
            ble.DisDiscovery();
            // DisDiscovery clears the flag at once, before the dongle's discovery-done event
            // arrives.
            Assert.False(ble.isDiscoveryDev);
            Wait(() => events.Count(e => e.Item1 == BlueCmdCode.DeviceDiscoveryDone) == 2, "the cancel's discovery done");
            // Skip(2) drops the init frames: two scans started, then one cancel.
            Assert.Equal(new ushort[] { 0xFE04, 0xFE04, 0xFE05 }, Sent().Skip(2));
        }

        [Fact]
        public void SplitAndJoinedFramesParseOnceEach()
        {
            byte[] status = { 0x04, 0xFF, 0x06, 0x7F, 0x06, 0x00, 0x04, 0xFE, 0x00 };
            byte[] done = { 0x04, 0xFF, 0x04, 0x01, 0x06, 0x00, 0x00 };
            byte[] refused = { 0x04, 0xFF, 0x06, 0x7F, 0x06, 0x12, 0x05, 0xFE, 0x00 };
            events.Clear();
            // These bytes go straight to the library's port and bypass the dongle's answers. The
            // first send stops partway through a frame's header, and the second finishes that
            // frame and joins two whole frames after it.
            dongle.Send(status.Take(4).ToArray());
            Thread.Sleep(100);
            dongle.Send(status.Skip(4).Concat(done).Concat(refused).ToArray());
            Wait(() => events.Count == 3, "three events");
            // The extra sleep lets any duplicate parse show up before the exact comparison.
            Thread.Sleep(100);
            Assert.Equal(new[] { (BlueCmdCode.ExtentionCommandStatus, (byte)0), (BlueCmdCode.DeviceDiscoveryDone, (byte)0),
                (BlueCmdCode.ExtentionCommandStatus, (byte)0x12) }, events);
        }

        [Fact]
        public void ConnectDevLinksFindsTheWriteHandleAndGetsTheValueBack()
        {
            byte[] value = { 0x88, 0x06, 0x01 };
            var data = new ConcurrentQueue<(byte[], ushort)>();
            ble.DataChanged += (sender, bytes, handle) => data.Enqueue((bytes, handle));
            // Before the link parameter update, the library still writes to its default handle.
            ble.EventChanged += (sender, bleEvent, status) =>
            {
                if (bleEvent == BlueCmdCode.EstablishLink)
                    ble.SendBleByte(value);
            };
            ble.ConnectDev(Lamp);
            WaitForWriteHandle(1);
            Assert.True(ble.IsConnect);
            // The early write to the default handle is refused by the dongle, which the library
            // raises as ErrorRsp.
            Assert.True(Seen(BlueCmdCode.ErrorRsp, 0));
            ble.SendBleByte(value);
            Wait(() => data.Count == 1, "the notification");
            Assert.Equal(value, data.Single().Item1);
            Assert.Equal(0x0013, data.Single().Item2);
            var writes = dongle.Received.Where(frame => frame[1] == 0x92).Select(frame => Tools.ByteToHex(frame.Skip(6).ToArray()));
            // Each entry is a write's handle, low byte first, followed by its data. The write made
            // on EstablishLink goes to 0x0012; once handle 0x0010 is found, the later write goes
            // there. Each data write follows a write of 01 00 to 0x0015.
            Assert.Equal(new[] { "15 00 01 00 ", "12 00 88 06 01 ", "15 00 01 00 ", "10 00 88 06 01 " }, writes);
        }

        [Fact]
        public void ConnectDevCancelsARunningScanAndSendsNothingWithoutAnAddress()
        {
            // An empty address sends no command; the later connect cancels the running scan before
            // it links.
            ble.ConnectDev("");
            ble.Discovery();
            ble.ConnectDev(Lamp);
            WaitForWriteHandle(1);
            Assert.Equal(new ushort[] { 0xFE04, 0xFE05, 0xFE09 }, Sent().Skip(2).Take(3));
        }

        [Fact]
        public void ALostPeripheralIsReconnectedButADisconnectIsNot()
        {
            ble.ConnectDev(Lamp);
            WaitForWriteHandle(1);
            // The dongle reports the link as lost; the library links again, which shows as a
            // second write-handle lookup and a second connect command.
            dongle.LosePeripheral();
            WaitForWriteHandle(2);
            Assert.Equal(2, Sent().Count(opcode => opcode == 0xFE09));
            ble.DisConnectDev();
            // Two TerminateLink events arrive: one from the loss and one from DisConnectDev. The
            // sleep gives a wrongful reconnect time to show as a third connect command.
            Wait(() => events.Count(e => e.Item1 == BlueCmdCode.TerminateLink) == 2, "terminate link");
            Thread.Sleep(200);
            Assert.False(ble.IsConnect);
            Assert.Equal(2, Sent().Count(opcode => opcode == 0xFE09));
        }

        [Fact]
        public void SendBleByteWritesTheHandleGivenLowByteFirst()
        {
            ble.SendBleByte(new byte[] { 0x88, 0x06, 0x01 }, 0x0123);
            Wait(() => events.Count(e => e == (BlueCmdCode.ExtentionCommandStatus, 0x14)) == 2, "the write");
            // Index 2 follows the two init frames. The frame holds the opcode, a parameter length
            // of 7, two zero bytes, handle 0x0123 as 23 01, and the value. The dongle refuses the
            // write because nothing is linked, which gives the second refused status the wait
            // counts.
            Assert.Equal(new byte[] { 0x01, 0x92, 0xFD, 0x07, 0x00, 0x00, 0x23, 0x01, 0x88, 0x06, 0x01 }, dongle.Received[2]);
        }

        [Fact]
        public void ColseDevAndDisposeCloseThePort()
        {
            // After ColseDev both its result and SerialPortIsOpen are false. Reopening runs init
            // again, which yields a second refused terminate link.
            Assert.False(ble.ColseDev());
            Assert.False(ble.SerialPortIsOpen);
            Assert.True(ble.OpenDev());
            Wait(() => events.Count(e => e == (BlueCmdCode.ExtentionCommandStatus, 0x14)) == 2, "init again");
            ble.Dispose();
            Assert.False(ble.SerialPortIsOpen);
        }

        /// <summary>A UI target, as a WinForms Control is: calls are posted to its own thread.</summary>
        private class UiTarget : ISynchronizeInvoke
        {
            public readonly ConcurrentQueue<(Delegate, object[])> Posted = new ConcurrentQueue<(Delegate, object[])>();
            public readonly ConcurrentQueue<int> Threads = new ConcurrentQueue<int>();
            /// <summary>
            /// Always true, so the library must post through BeginInvoke rather than call handlers
            /// directly.
            /// </summary>
            public bool InvokeRequired => true;
            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                Posted.Enqueue((method, args));
                // Posts are only queued, never run here; the test runs them itself.
                return null;
            }
            public object EndInvoke(IAsyncResult result) => throw new NotSupportedException();
            public object Invoke(Delegate method, object[] args) => throw new NotSupportedException();
            public void Found(object sender, string devname, string address) => Threads.Enqueue(Environment.CurrentManagedThreadId);
        }

        [Fact]
        public void HandlersOfAUiTargetAreCalledThroughItsBeginInvoke()
        {
            var target = new UiTarget();
            ble.DiscoveryChanged += target.Found;
            ble.Discovery();
            Wait(() => Seen(BlueCmdCode.DeviceDiscoveryDone, 0), "discovery done");
            Assert.Empty(target.Threads);
            // Nothing runs before the posts do, not even the constructor's plain handler.
            Assert.Empty(found);
            // One post per report: two peripherals, each reported twice.
            Assert.Equal(4, target.Posted.Count);
            foreach (var (method, args) in target.Posted)
                method.DynamicInvoke(args);
            Assert.Equal(Enumerable.Repeat(Environment.CurrentManagedThreadId, 4), target.Threads);
            // Running the posts on the test thread reaches both handlers: the target's, on this
            // thread, and the constructor's, which fills found.
            Assert.Equal(4, found.Count);
        }
    }
}
