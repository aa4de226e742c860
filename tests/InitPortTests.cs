using System;
using System.IO;
using Xunit;
using ZenneZa;

// The registry stand-in is one folder for the whole machine: a walk must not meet a key that
// another test is deleting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenneZa.Tests
{
    public class InitPortTests
    {
        private static readonly string usb = Path.Combine(Path.GetTempPath(), "registry",
            "SYSTEM", "CurrentControlSet", "Enum", "USB");

        /// <summary>
        /// Writes an instance key as Windows does on plug-in; a null port name leaves out its
        /// "Device Parameters".
        /// </summary>
        private static string Register(string device, string portName)
        {
            string instance = Path.Combine(usb, device, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(instance);
            if (portName != null)
            {
                Directory.CreateDirectory(Path.Combine(instance, "Device Parameters"));
                File.WriteAllText(Path.Combine(instance, "Device Parameters", "PortName"), portName);
            }
            return instance;
        }

        [Fact]
        public void ComPortNamesListsTheDonglesRegisteredPorts()
        {
            string port = "COM" + Guid.NewGuid().ToString("N");
            string other = "COM" + Guid.NewGuid().ToString("N");
            string[] instances = {
                Register("VID_0451&PID_16AA", port),
                Register("VID_0451&PID_16AA", null),
                Register("VID_1234&PID_5678", other) };
            try
            {
                var names = Tools.ComPortNames("0451", "16AA");
                Assert.Contains(port, names);
                Assert.DoesNotContain(other, names);
            }
            finally
            {
                foreach (string instance in instances)
                    Directory.Delete(instance, true);
            }
        }

        [Fact]
        public void InitPortKeepsOnlyRegisteredPortsThatArePresent()
        {
            // A pseudo-terminal master opens as a serial port but is never among
            // SerialPort.GetPortNames(), so only InitPort's matching keeps it closed.
            string[] instances = { Register("VID_0451&PID_16AA", "/dev/ptmx"), Register("VID_0451&PID_16AA", null) };
            using var ble = new BlueTooth();
            try
            {
                ble.InitPort();
                Assert.Empty(ble.ComList);
                Assert.False(ble.SerialPortIsOpen);
            }
            finally
            {
                foreach (string instance in instances)
                    Directory.Delete(instance, true);
            }
        }
    }
}
