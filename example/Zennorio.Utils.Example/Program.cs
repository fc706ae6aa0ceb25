/*
 * Prints the OS version, a machine id and the serial ports, after subscribing to SilentErrorLog so
 * errors that the library's Try methods swallow still appear on standard error. The Bluetooth
 * ports are found once and reused, both for their own listing and for merging their names into the
 * quick port list.
 */
using System;
using System.IO;
using Zennorio.Utils;

namespace Zennorio.Utils.Example
{
    internal static class Program
    {
        private static void Main()
        {
            ZennorioUtils.SilentErrorLog += entry =>
                Console.Error.WriteLine($"[{entry.assemblyTag}] {entry.member}: {entry.message} {entry.exception?.Message}");

            Console.WriteLine("OS: " + ZennorioUtils.TryGetOSFriendlyVersion());

            var appDataDirPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zennorio.Utils.Example");
            // The app-data folder is where the id falls back to a mid.txt file when the registry
            // holds none, as ZennorioUtilsTests shows.
            Console.WriteLine("Machine id: " + ZennorioUtils.TryGetSystemUUID(appDataDirPath));

            var bluetoothPorts = BluetoothSerialPortInfo.FindPorts();
            foreach (var bluetoothPort in bluetoothPorts)
            {
                Console.WriteLine("Bluetooth port: " + bluetoothPort);
            }

            // Merge adds the Bluetooth name and direction to each matching port by port name, so
            // DisplayName can show them.
            foreach (var port in SerialPortInfo.Merge(SerialPortInfo.FindQuick(), bluetoothPorts))
            {
                Console.WriteLine("Port: " + port.DisplayName);
            }
        }
    }
}
