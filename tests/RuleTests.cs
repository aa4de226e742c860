using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace ZenneZa.Tests
{
    /// <summary>Parser, struct-reading and trace-log rules that the BlueTooth tests do not reach.</summary>
    public class RuleTests
    {
        [Fact]
        public void FramesAreReadOnlyAsFarAsTheyGo()
        {
            var tooShort = new BlueToothBaseObjcs(new byte[] { 0x04, 0xFF, 0x02, 0x7F, 0x06 });
            // Five bytes hold no complete header, so the parser gives no event and empty data.
            Assert.Equal(BlueCmdCode.None, tooShort.Event);
            Assert.Empty(tooShort.Data);

            // The length byte promises five payload bytes; two arrived.
            var clipped = new BlueToothBaseObjcs(new byte[] { 0x04, 0xFF, 0x08, 0x13, 0x05, 0x00, 0x00, 0x00 });
            Assert.Equal(BlueCmdCode.WriteRsp, clipped.Event);
            // Data holds only the bytes that arrived, not the five the length promises.
            Assert.Equal(new byte[] { 0x00, 0x00 }, clipped.Data);

            // A scan response whose name length byte (offset 16) promises more than arrived.
            var noName = new BlueToothBaseObjcs(new byte[] { 0x04, 0xFF, 0x10, 0x0D, 0x06, 0x00, 0x04, 0x00,
                0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0xC5, 0x06, 0x05, 0x09, 0x4C });
            Assert.Equal(BlueCmdCode.DeviceInformation, noName.Event);
            // A name cut short leaves both the name and the address unset, not just the name.
            Assert.Null(noName.DevName);
            Assert.Null(noName.DevAddress);
        }

        [Fact]
        public void FindInfoRspTakesFFF1OnlyWhenItSucceeds()
        {
            byte[] frame = { 0x04, 0xFF, 0x13, 0x05, 0x05, 0x00, 0x00, 0x00, 0x0D, 0x01,
                0x0E, 0x00, 0x00, 0x28, 0x10, 0x00, 0xF1, 0xFF, 0x13, 0x00, 0xF4, 0xFF };
            // The handle paired with FFF1 in the list is 0x0010, and the parser takes it as the
            // write handle.
            Assert.Equal(0x0010, new BlueToothBaseObjcs(frame).writeHandle);
            // Offset 5 is the status byte; any value other than zero leaves writeHandle at 0.
            frame[5] = 0x01;
            Assert.Equal(0, new BlueToothBaseObjcs(frame).writeHandle);
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Pair
        {
            public ushort Handle;
            public ushort Uuid;
        }

        [Fact]
        public void BytesToStructReadsFromTheOffset()
        {
            // Offset 1 skips the 0xAA, and Pack = 1 keeps the struct at four bytes. On a
            // little-endian machine, 10 00 reads as 0x0010 and F1 FF as 0xFFF1.
            var pair = (Pair)Tools.BytesToStruct(new byte[] { 0xAA, 0x10, 0x00, 0xF1, 0xFF }, typeof(Pair), 1);
            Assert.Equal(0x0010, pair.Handle);
            Assert.Equal(0xFFF1, pair.Uuid);
        }

        [Fact]
        public void TraceWriteLineLandsInTheLogFile()
        {
            // The listener's own file name; off Windows it is a file of that name in the working folder.
            string log = @"d:\Coating Thickness Tester.log";
            // A fresh Guid keeps a line left over from an earlier run from passing the check.
            string message = "trace " + Guid.NewGuid();
            var listener = new MyTraceListener();
            Trace.Listeners.Add(listener);
            try
            {
                Trace.WriteLine(message);
                Assert.Contains(message + Environment.NewLine, File.ReadAllText(log));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                // The listener must leave the global Trace.Listeners, or other tests' traces would
                // keep writing to this file.
                File.Delete(log);
            }
        }
    }
}
