/*
 * Tests SerialPortInfo. The constructor trims the names and drops the port name from the end of
 * the device name, with or without parentheses and in any case. DisplayName joins the port, the
 * Bluetooth name in brackets and the device name, using those present. Equality and ordering go by
 * port name, ignoring case, with COM ports sorted by number ahead of other names. Merge copies the
 * Bluetooth name and direction from Bluetooth ports with the same port name.
 */
using System;
using System.Linq;
using Xunit;

namespace Zennorio.Utils.Tests
{
    public class SerialPortInfoTests
    {
        [Fact]
        public void Constructor_TrimsNamesAndRemovesThePortSuffix()
        {
            // "(com3)" is removed although its case differs from the port name.
            var port = new SerialPortInfo(" COM3 ", " Communications Port (com3) ", " Phone ");

            Assert.Equal("COM3", port.PortName);
            Assert.Equal("Communications Port", port.DeviceName);
            Assert.Equal("Phone", port.BluetoothName);
            // A plain " COM3" suffix is removed too.
            Assert.Equal("Serial port", new SerialPortInfo("COM3", "Serial port COM3").DeviceName);
            Assert.Empty(port.HardwareIDs);
            // A port name of only whitespace is rejected.
            Assert.Throws<ArgumentException>(() => new SerialPortInfo(" "));
        }

        [Fact]
        public void DisplayName_ShowsTheNamesThatArePresent()
        {
            Assert.Equal("COM9", new SerialPortInfo("COM9").DisplayName);
            Assert.Equal("COM9: [Dev]", new SerialPortInfo("COM9", bluetoothName: "Dev").DisplayName);
            Assert.Equal("COM9: Serial Port", new SerialPortInfo("COM9", "Serial Port").DisplayName);
            Assert.Equal("COM9: [Dev] Serial Port", new SerialPortInfo("COM9", "Serial Port", "Dev").DisplayName);
        }

        [Fact]
        public void EqualsAndCompareTo_UseThePortNameWithComPortsByNumberFirst()
        {
            // The ports are equal despite the different case and device names.
            Assert.Equal(new SerialPortInfo("com3", "A"), new SerialPortInfo("COM3", "B"));
            Assert.True(new SerialPortInfo("COM3") != new SerialPortInfo("COM4"));

            var ports = new[] { "ttyS0", "COM10", "COM2", "COM1" }.Select(n => new SerialPortInfo(n)).ToArray();
            Array.Sort(ports);

            // COM10 follows COM2, so COM numbers compare as numbers; the non-COM name comes last.
            Assert.Equal(new[] { "COM1", "COM2", "COM10", "ttyS0" }, ports.Select(p => p.PortName));
        }

        [Fact]
        public void Merge_AddsBluetoothNameAndDirectionByPortName()
        {
            var ports = new[] { new SerialPortInfo("COM7", "Modem"), new SerialPortInfo("COM5", "Standard Serial over Bluetooth link") };
            // The Bluetooth port's name "Phone" and its last argument true become the merged
            // port's Bluetooth name and outgoing flag, and its "com5" matches COM5 despite the
            // case.
            var bluetoothPorts = new[] { new BluetoothSerialPortInfo("Phone", null, null, null, "com5", null, true) };

            var merged = SerialPortInfo.Merge(ports, bluetoothPorts);

            Assert.Equal(new[] { "COM7: Modem", "COM5: [Phone] Standard Serial over Bluetooth link" }, merged.Select(p => p.DisplayName));
            // A port with no Bluetooth match keeps a null direction.
            Assert.Equal(new bool?[] { null, true }, merged.Select(p => p.IsBluetoothOutgoing));
            // With no Bluetooth ports, Merge returns the very same array.
            Assert.Same(ports, SerialPortInfo.Merge(ports, new BluetoothSerialPortInfo[0]));
        }
    }
}
