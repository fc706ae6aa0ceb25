/*
 * Describes one serial port as a value type whose identity is its port name alone, compared
 * ignoring case. The constructor trims names and strips a redundant port suffix from the
 * description. DisplayName builds a label from whichever names are present, and CompareTo orders
 * COM ports by number ahead of all others. Merge rebuilds entries that match a Bluetooth port by
 * name, adding the Bluetooth device name and direction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zennorio.Utils
{
    /// <summary>
    /// Contains metadata for an available serial (COM, ttyS) port.
    /// </summary>
    public struct SerialPortInfo : IEquatable<SerialPortInfo>, IComparable<SerialPortInfo>
    {
        /// <summary>
        /// Creates a new instance of the SerialPortInfo structure.
        /// </summary>
        /// <param name="portName">Port name, e.g. "COM1"</param>
        /// <param name="deviceName">Optional descriptive name, e.g. "Communications Port"</param>
        /// <param name="bluetoothName">Optional Bluetooth device name, if this port corresponds to a Bluetooth SPP port</param>
        /// <param name="isBluetoothOutgoing">True if this port corresponds to a Bluetooth virtual, host-side port,
        /// False if it corresponds to a Bluetooth SPP port or null if it is not a Bluetooth port.<see cref="IsBluetoothOutgoing"/></param>
        /// <param name="hardwareIDs">Optional string[] array, NULL or string.Emptry[] if there is no id. e.g. "BTHENUM\\{00001101-0000-1000-8000-00805F9B34FB}_VID&00010006_PID&000B_REV&010B\\8&30EF9523&0&837A148D7395_00000009"</param>
        public SerialPortInfo(string portName, string deviceName = null, string bluetoothName = null, bool? isBluetoothOutgoing = null,
            string[] hardwareIDs = null)
        {
            // Blank or whitespace names are rejected, so every constructed value has a usable
            // PortName.
            if (string.IsNullOrWhiteSpace(portName))
                throw new ArgumentException("Invalid port name!");

            this.PortName = portName.Trim();
            this.DeviceName = deviceName?.Trim();

            // Tweaks that clear up port descriptions.
            this.DeviceName = RemoveSuffixIfPresent(this.DeviceName, "(" + this.PortName + ")");
            // The parenthesized form is tried first. For COM3 and "Communications Port (COM3)",
            // the first call gives "Communications Port", while the bare check alone would fail
            // because the text ends in a parenthesis. This second call handles "Port COM3".
            this.DeviceName = RemoveSuffixIfPresent(this.DeviceName, this.PortName);

            this.BluetoothName = bluetoothName?.Trim();
            this.IsBluetoothOutgoing = isBluetoothOutgoing;

            // Never null after construction; a null argument becomes a shared empty array.
            this.HardwareIDs = hardwareIDs ?? Array.Empty<string>();
        }

        /// <summary>
        /// Port name, e.g. COM1
        /// </summary>
        public string PortName { get; }

        /// <summary>
        /// Description the system has about this port, e.g. "Communications Port", "Serial port for BlueSoleil"
        /// </summary>
        public string DeviceName { get; }

        /// <summary>
        /// The Bluetooth device in the range corresponding to this port, or null if this port is not a Bluetooth port or it is unpaired.
        /// </summary>
        /// <remarks>
        /// This may not work properly for Bluetooth ports established from devices that are not in range or unpaired.
        /// </remarks>
        public string BluetoothName { get; }

        /// <summary>
        /// Returns true if this port corresponds to a Bluetooth outgoing (host-side, virtual) port,
        /// false if it corresponds to a Bluetooth SPP port or null if it is not a Bluetooth port.
        /// </summary>
        public bool? IsBluetoothOutgoing { get; }

        /// <summary>
        /// Whether this is a Bluetooth port.
        /// </summary>
        public bool IsBluetoothPort => this.IsBluetoothOutgoing != null;

        /// <summary>
        /// A prettified, descriptive port name that can be shown e.g. over a GUI. When a Bluetooth device is in range of the host computer, being paired and a programme is communicating over its COM port, it will appear like:
        /// COM9: [Device] Serial port for Device
        /// </summary>
        /// <remarks>
        /// This may not work properly for Bluetooth ports established from devices that are not in range or unpaired.
        /// </remarks>
        public string DisplayName
        {
            get
            {
                // For COM9: both names blank gives "COM9"; only a Bluetooth name Dev gives "COM9:
                // [Dev]"; only a description gives "COM9: Serial Port"; both give "COM9: [Dev]
                // Serial Port".
                if (string.IsNullOrWhiteSpace(this.BluetoothName) && string.IsNullOrWhiteSpace(this.DeviceName))
                    return this.PortName;

                else if (!string.IsNullOrWhiteSpace(this.BluetoothName) && string.IsNullOrWhiteSpace(this.DeviceName))
                    return this.PortName + ": [" + this.BluetoothName + ']';

                else if (string.IsNullOrWhiteSpace(this.BluetoothName) && !string.IsNullOrWhiteSpace(this.DeviceName))
                    return this.PortName + ": " + this.DeviceName;

                return this.PortName + ": [" + this.BluetoothName + "] " + this.DeviceName;
            }
        }

        /// <summary>
        /// Gets the device's hardware IDs, e.g. "BTHENUM\\{00001101-0000-1000-8000-00805F9B34FB}_VID&00010006_PID&000B_REV&010B\\8&30EF9523&0&837A148D7395_00000009"
        /// </summary>
        public string[] HardwareIDs { get; }

        #region Comparison
        public bool Equals(SerialPortInfo other)
        {
            // Only PortName counts, so "com3" equals "COM3" even with different descriptions or
            // Bluetooth data; GetHashCode uses the same comparer to stay consistent.
            return String.Equals(this.PortName, other.PortName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (obj is SerialPortInfo inf)
            {
                return this.Equals(inf);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.PortName);
        }

        public static bool operator ==(SerialPortInfo port1, SerialPortInfo port2)
        {
            return port1.Equals(port2);
        }

        public static bool operator !=(SerialPortInfo port1, SerialPortInfo port2)
        {
            return !(port1 == port2);
        }

        public int CompareTo(SerialPortInfo other)
        {
            // COM ports compare by number, so COM10 follows COM9 where text order would put it
            // first. Any COM name sorts before any non-COM name, and two non-COM names compare as
            // text ignoring case.
            if (this.IsComPortName && other.IsComPortName)
            {
                var myNum = this.GetComPortNumber();
                var otherNum = other.GetComPortNumber();
                return myNum.CompareTo(otherNum);
            }
            else if (this.IsComPortName && !other.IsComPortName)
            {
                return -1;
            }
            else if (!this.IsComPortName && other.IsComPortName)
            {
                return 1;
            }
            else
            {
                return StringComparer.OrdinalIgnoreCase.Compare(this.PortName, other.PortName);
            }
        }

        private bool IsComPortName
            => this.PortName.StartsWith("COM", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Parses everything after the first three characters as a decimal integer; a name like
        /// COMX makes int.Parse throw FormatException, which propagates out of CompareTo.
        /// </summary>
        private int GetComPortNumber()
            => int.Parse(this.PortName.Substring("COM".Length), NumberStyles.Integer, CultureInfo.InvariantCulture);
        #endregion

        private static string RemoveSuffixIfPresent(string str, string suffix)
        {
            if (string.IsNullOrEmpty(str)) return str;
            if (string.IsNullOrEmpty(suffix)) return str;
            // Strips a case-insensitive trailing suffix and then trailing whitespace; null or
            // empty input comes back unchanged.
            return str.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? str.Substring(0, str.Length - suffix.Length).TrimEnd() : str;
        }

        /// <summary>
        /// Searches for COM ports and returns their metadata.
        /// For Bluetooth ports, device name and bluetooth device name are not available, use <see cref="SerialPortInfo.Merge(SerialPortInfo[], BluetoothSerialPortInfo[])"/> to merge this with the output of <see cref="BluetoothSerialPortInfo.FindPorts"/>
        /// </summary>
        public static SerialPortInfo[] FindQuick() => SetupApiDll.FindPorts();

        /// <summary>
        /// Merges COM port metadata with Bluetooth serial port metadata, to provide a unified listing of COM ports with the Bluetooth device names.
        /// </summary>
        public static SerialPortInfo[] Merge(SerialPortInfo[] ports, BluetoothSerialPortInfo[] bluetoothPorts = null)
        {
            // Nothing to merge
            if (bluetoothPorts == null || bluetoothPorts.Length == 0)
                return ports;

            // Keyed ignoring case; when two Bluetooth entries share a port name, the later one
            // overwrites the earlier.
            var bluetoothPortsDict = new Dictionary<string, BluetoothSerialPortInfo>(StringComparer.OrdinalIgnoreCase);
            bluetoothPorts.ToList().ForEach(elem => bluetoothPortsDict[elem.PortName] = elem);

            var res = new List<SerialPortInfo>();

            // Keeps the order of ports; entries without a Bluetooth match are copied as they are.
            foreach (var port in ports)
            {
                BluetoothSerialPortInfo btInfo;
                if (bluetoothPortsDict.TryGetValue(port.PortName, out btInfo))
                {
                    // Keeps the port's own description and hardware IDs and adds the Bluetooth
                    // name and direction, so IsBluetoothPort becomes true; the constructor runs
                    // again and re-trims the names.
                    res.Add(new SerialPortInfo(port.PortName, port.DeviceName,
                        btInfo.BluetoothName,
                        btInfo.IsOutgoing,
                       port.HardwareIDs));
                }
                else
                {
                    res.Add(port);
                }
            }

            // A new array whenever Bluetooth data was supplied; the early return instead hands
            // back the caller's own array.
            return res.ToArray();
        }
    }
}
