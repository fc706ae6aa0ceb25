/*
 * Tests FindPorts against registry keys that WritePort builds for each port: the BTHMODEM Enum
 * list entry, the device's Enum key with its class, capabilities and port name, the BTHPORT
 * LocalServices entry, and the Devices entry that holds the SPP name. The constructor wipes
 * CurrentControlSet, so each test sees only the ports it writes. The tests check a port's text and
 * address forms, its naming from BTHENUM and its direction, and that other device classes, missing
 * port names and malformed enum paths are left out.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Zennorio.Utils.Tests
{
    public class BluetoothSerialPortInfoTests
    {
        private const string Hklm = @"HKEY_LOCAL_MACHINE\";
        private const string ControlSet = @"SYSTEM\CurrentControlSet";
        private const string SppUuid = "{00001101-0000-1000-8000-00805F9B34FB}";

        /// <summary>
        /// Passing false means no exception is thrown when the subtree does not exist yet, as on
        /// the first run.
        /// </summary>
        public BluetoothSerialPortInfoTests() => Registry.LocalMachine.DeleteSubKeyTree(ControlSet, false);

        /// <summary>Lays out one port as FindPorts reads it, under the given BTHMODEM\Enum value name.</summary>
        private static void WritePort(string valueName, string address, int instance, string portName,
            string serviceName, int capabilities = 0x84, string deviceClass = "Ports")
        {
            // Eight uppercase hex digits, e.g. 9 becomes "00000009" and 10 becomes "0000000A"; the
            // same text ends the enum path and names the Devices subkey.
            var instanceHex = instance.ToString("X8");
            // The path ends in "&{address}_{instance}"; the malformed entry in the third test
            // lacks this tail and is dropped.
            var enumPath = $@"BTHENUM\{SppUuid}_VID&00010006_PID&000B_REV&010B\8&30EF9523&0&{address}_{instanceHex}";
            Registry.SetValue(Hklm + ControlSet + @"\services\BTHMODEM\Enum", valueName, enumPath);

            var device = Hklm + ControlSet + @"\Enum\" + enumPath;
            Registry.SetValue(device, "FriendlyName", "Standard Serial over Bluetooth link (" + portName + ")");
            Registry.SetValue(device, "Class", deviceClass);
            Registry.SetValue(device, "Capabilities", capabilities, RegistryValueKind.DWord);
            // With a null port name the Device Parameters key is still created, but only with
            // another value, so the port has no PortName.
            Registry.SetValue(device + @"\Device Parameters", portName != null ? "PortName" : "PollingPeriod", portName ?? "0");

            var service = Hklm + ControlSet + $@"\services\BTHPORT\Parameters\LocalServices\{SppUuid}\{valueName}";
            Registry.SetValue(service, "ServiceName", serviceName);
            Registry.SetValue(service, "PnpInstance", instance, RegistryValueKind.DWord);
            // The 12-digit hex address becomes a ulong, and BitConverter gives its 8 bytes in
            // machine byte order, e.g. 0x001122334455 gives 55 44 33 22 11 00 00 00 on
            // little-endian hardware.
            var addressBytes = BitConverter.GetBytes(Convert.ToUInt64(address, 16));
            Registry.SetValue(service, "AssocBdAddr", addressBytes, RegistryValueKind.Binary);

            // The uuid is lowercased in this key path, and the stored name ends in a NUL byte,
            // which SPPName does not return (see the first test).
            Registry.SetValue(Hklm + ControlSet + $@"\Services\BTHPORT\Parameters\Devices\{address}\ServicesFor0001\{SppUuid.ToLowerInvariant()}\{instanceHex}",
                "PriLangServiceName", Encoding.ASCII.GetBytes("SerialPort\0"), RegistryValueKind.Binary);
        }

        [Fact]
        public void FindPorts_ReadsAPairedPortFromTheRegistry()
        {
            WritePort("0", "001122334455", 9, "COM5", "GPS Logger");

            var port = Assert.Single(BluetoothSerialPortInfo.FindPorts());

            // With the default capabilities 0x84 the port is shown as "[out]"; the next test uses
            // 0x80 and expects IsOutgoing to be false.
            Assert.Equal("[out] COM5 (GPS Logger): Standard Serial over Bluetooth link (COM5)", port.ToString());
            Assert.Equal("SerialPort", port.SPPName);
            // The same 12 hex digits appear in pairs split by colons and, below, as a 64-bit
            // number.
            Assert.Equal("00:11:22:33:44:55", port.BluetoothAddressString);
            Assert.Equal(0x001122334455UL, port.BluetoothAddress64);
        }

        [Fact]
        public void FindPorts_NamesFromBthEnumAndReadsTheDirection()
        {
            WritePort("0", "001122334466", 10, "COM6", "", capabilities: 0x80);
            // The service name is empty here, so BluetoothName comes from the FriendlyName of the
            // BTHENUM device key for the same address.
            Registry.SetValue(Hklm + ControlSet + @"\Enum\BTHENUM\Dev_001122334466\8&1&0&BluetoothDevice_001122334466", "FriendlyName", "Headset");

            var port = Assert.Single(BluetoothSerialPortInfo.FindPorts());

            Assert.Equal("Headset", port.BluetoothName);
            Assert.False(port.IsOutgoing);
        }

        [Fact]
        public void FindPorts_LeavesOutOtherClassesMissingPortNamesAndMalformedPaths()
        {
            WritePort("0", "001122334455", 9, "COM5", "GPS Logger");
            WritePort("1", "001122334466", 10, "COM6", "Printer", deviceClass: "Modem");
            WritePort("2", "001122334477", 11, null, "Scale");
            // Entry "3" points to a path with no address_instance tail.
            Registry.SetValue(Hklm + ControlSet + @"\services\BTHMODEM\Enum", "3", @"BTHENUM\{guid}\no-address");

            // Only port 0 survives, because port 1 has class Modem and port 2 has no PortName.
            Assert.Equal(new[] { "COM5" }, BluetoothSerialPortInfo.FindPorts().Select(p => p.PortName));
        }
    }
}
