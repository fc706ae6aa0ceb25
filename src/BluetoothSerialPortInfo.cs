/*
 * Builds a list of Bluetooth serial ports from the Windows registry. FindPorts opens HKLM once and
 * first collects a table of device names keyed by Bluetooth address from BTHENUM. It then walks
 * the port entries listed under BTHMODEM\Enum and hands each enumerator path to TryCreate, which
 * reads the LocalServices, device and Devices keys to build one object. Every subkey is opened
 * through the shared HKLM helper, so disposing that helper at the end of FindPorts releases all of
 * them. A missing or malformed registry value drops that port instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace Zennorio.Utils
{
    /// <summary>
    /// Contains metadata of a COM port if it is a Bluetooth SPP one.
    /// </summary>
    public class BluetoothSerialPortInfo
    {
        /// <summary>
        /// MSDN specifies a constant which relates to outging COM ports in the registry, see https://msdn.microsoft.com/en-us/library/windows/desktop/ff802693%28v=vs.85%29.aspx (Bluetooth_PortCapabilities_BT_PORT_GENERIC).
        /// </summary>
        private const ulong OutgoingFlag = 0x4;

        /// <summary>
        /// Root of the enumerator tree scanned by GetBluetoothServiceNames; its grandchildren whose
        /// names end in BluetoothDevice_ and hex digits supply device names by address.
        /// </summary>
        private const string BthEnumRegistryPath = @"SYSTEM\CurrentControlSet\Enum\BTHENUM";

        /// <summary>
        /// Raw capability bits read from the device key; only the OutgoingFlag bit is ever looked
        /// at, through IsOutgoing.
        /// </summary>
        private ulong capabilities = 0;

        /// <summary>
        /// Takes raw capabilities so TryCreate can keep every bit read from the registry; strings
        /// are trimmed and null stays null.
        /// </summary>
        private BluetoothSerialPortInfo(string bluetoothName, string bluetoothAddressString, ulong? bluetoothAddress64, string deviceManagerName, string portName, string sppName, ulong caps)
        {
            BluetoothName = bluetoothName?.Trim();
            BluetoothAddressString = bluetoothAddressString?.Trim();
            BluetoothAddress64 = bluetoothAddress64;
            DeviceManagerName = deviceManagerName?.Trim();
            PortName = portName?.Trim();
            SPPName = sppName?.Trim();

            this.capabilities = caps;
        }

        /// <summary>
        /// Maps the flag to exactly OutgoingFlag or zero, so an instance built here carries only
        /// the outgoing bit.
        /// </summary>
        public BluetoothSerialPortInfo(string bluetoothName, string bluetoothAddressString, ulong? bluetoothAddress64, string deviceManagerName, string portName, string sppName, bool isOutgoing)
            : this(bluetoothName, bluetoothAddressString, bluetoothAddress64, deviceManagerName, portName, sppName, isOutgoing ? OutgoingFlag : 0x0) { }

        public string BluetoothName { get; }

        /// <summary>
        /// Numeric address as parsed from hex; TryCreate leaves it null when the address parses to
        /// zero, so an absent address differs from a real one.
        /// </summary>
        public ulong? BluetoothAddress64 { get; }
        /// <summary>
        /// Colon-separated form such as 00:11:22:33:44:55, or null for an all-zero address.
        /// </summary>
        public string BluetoothAddressString { get; }

        public string DeviceManagerName { get; }

        public string PortName { get; }

        public string SPPName { get; }

        public bool IsOutgoing
        {
            get
            {
                // Masks the single bit: capabilities 0x84 gives 0x84 & 0x4 = 0x4, so the port is
                // outgoing, while 0x80 gives zero and reads as incoming.
                return ((this.capabilities & OutgoingFlag) == OutgoingFlag);
            }
        }

        /// <summary>
        /// Produces text like "[out] COM5 (Phone): Serial link"; null names show as empty text
        /// because string concatenation treats null as empty.
        /// </summary>
        public override string ToString()
            => '[' + (IsOutgoing ? "out" : "in") + "] " + PortName + " (" + BluetoothName + "): " + DeviceManagerName;

        /// <summary>
        /// Reads the list of Bluetooth SPP ports on a Microsoft OS.
        /// </summary>
        public static BluetoothSerialPortInfo[] FindPorts()
        {
            // Each port is paired with the device class from its device key, so the class filter
            // can run after the registry helper is disposed.
            var bluetoothPorts = new List<Tuple<BluetoothSerialPortInfo, string>>();

            // Disposing this helper also disposes every subkey opened through it, including
            // baseKey and all keys TryCreate opens.
            using (var hklm = RegistryKeyHelper.FromHKLM())
            {
                // See: https://blogs.msdn.microsoft.com/oldnewthing/20150623-00/?p=45023
                var bluetoothServices = GetBluetoothServiceNames(hklm);

                // Each value under this key has a numeric name and holds an enumerator path below
                // Enum; if the key is missing the result is simply empty.
                RegistryKeyHelper baseKey;
                if (hklm.TryOpenSubKey(
                    @"SYSTEM\CurrentControlSet\services\BTHMODEM\Enum",
                    out baseKey))
                {
                    foreach (var valueName in baseKey.ValueNames)
                    {
                        var bthmodemEnumPath = baseKey.GetValueString(valueName);

                        // DigitsRegex is unanchored, so any value name containing a digit passes;
                        // names without digits are skipped.
                        if (!DigitsRegex.Match(valueName).Success) continue;

                        BluetoothSerialPortInfo btInfo;
                        string bthclass;
                        Match match;

                        // A port is added only when the path has the trailing address_instance
                        // form and every registry lookup in TryCreate succeeds.
                        if (IsValidBthmodemEnumPath(bthmodemEnumPath, out match) &&
                            TryCreate(bthmodemEnumPath, bluetoothServices, hklm, out btInfo, out bthclass))
                        {
                            bluetoothPorts.Add(Tuple.Create(btInfo, bthclass));
                        }
                    }
                }
            }

            // Keeps ports whose device class is absent or equals Ports, ignoring case; a device
            // registered under any other class is dropped.
            return
                bluetoothPorts
                .Where(t =>
                {
                    var bthclass = t.Item2;
                    return string.IsNullOrEmpty(bthclass) ||
                             string.Equals(bthclass, "Ports", StringComparison.OrdinalIgnoreCase);
                })
                .Select(t => t.Item1)
                .ToArray();
        }

        /// <summary>
        /// Resolves one enumerator path into a port object. Both out values stay null on an early
        /// false, and any exception raised along the way is caught and turned into false.
        /// </summary>
        private static bool TryCreate(string bthmodemEnumPath, Dictionary<ulong, string> bluetoothServices, RegistryKeyHelper hklm, out BluetoothSerialPortInfo bluetoothInfo, out string bthClass)

        {
            bluetoothInfo = null;
            bthClass = null;

            try
            {
                Match match;
                if (!IsValidBthmodemEnumPath(bthmodemEnumPath, out match)) return false;

                // For a path ending in &001122334455_00000009, group 1 is the address 001122334455
                // and group 2 is the instance 00000009, both still hex text.
                var bthAddress = match.Groups[1].Value;
                var pnpInstance = match.Groups[2].Value;

                ulong hexPnpInstance;
                ulong hexBthAddress;
                if (!TryParseHex(pnpInstance, out hexPnpInstance) || !TryParseHex(bthAddress, out hexBthAddress))
                {
                    return false;
                }

                string devicePath;
                string bthPortPath;
                // devicePath is the enumerator path under Enum; bthPortPath is the LocalServices
                // key named after the segment between the first backslash and the first
                // underscore.
                GetPaths(bthmodemEnumPath, out devicePath, out bthPortPath);

                RegistryKeyHelper bthPort;
                if (!hklm.TryOpenSubKey(bthPortPath, out bthPort))
                {
                    return false;
                }

                string bluetoothName = null;

                // Checks each LocalServices entry against this port. Entries lacking a decimal
                // PnpInstance, or an AssocBdAddr of at least eight bytes, are skipped, since
                // BitConverter throws on shorter arrays and that is caught.
                foreach (var sk in bthPort.OpenSubKeys())
                {
                    var currentName = sk.GetValueString("ServiceName");

                    ulong servicePnpInstance;

                    if (!TryParse(sk.GetValueString("PnpInstance"), out servicePnpInstance)) continue;

                    var assocBytes = sk.GetValueObject("AssocBdAddr") as byte[];
                    if (assocBytes == null) continue;

                    ulong serviceBthAddress;
                    try
                    {
                        // BitConverter reads bytes in machine order, so on little-endian Windows
                        // the bytes 55 44 33 22 11 00 00 00 give 0x001122334455, the same number
                        // TryParseHex gets from the path.
                        serviceBthAddress = BitConverter.ToUInt64(assocBytes, 0);
                    }
                    catch
                    {
                        continue;
                    }

                    // Either the instance number or the address is enough to match. The loop never
                    // stops early, so the last matching entry decides the name, and an empty
                    // ServiceName falls back to the BTHENUM table keyed by address.
                    if (servicePnpInstance == hexPnpInstance || serviceBthAddress == hexBthAddress)
                    {
                        if (string.IsNullOrEmpty(currentName))
                            bluetoothServices.TryGetValue(serviceBthAddress, out currentName);
                        bluetoothName = currentName;
                    }
                }

                RegistryKeyHelper device;
                if (!hklm.TryOpenSubKey(devicePath, out device))
                {
                    return false;
                }


                // FriendlyName becomes DeviceManagerName; Class is handed back for the Ports
                // filter in FindPorts.
                var friendlyName = device.GetValueString("FriendlyName");
                bthClass = device.GetValueString("Class");
                ulong capabilities;
                try
                {
                    // Convert.ToUInt64 turns a missing value into 0 and throws for a value it
                    // cannot convert, which drops the port.
                    capabilities = Convert.ToUInt64(device.GetValueObject("Capabilities"));
                }
                catch
                {
                    return false;
                }

                RegistryKeyHelper parameters;
                // The COM name lives in the Device Parameters child; a port without a non-blank
                // PortName is not reported.
                if (!device.TryOpenSubKey("Device Parameters", out parameters))
                {
                    return false;
                }

                var portName = parameters.GetValueString("PortName")?.Trim();
                if (string.IsNullOrEmpty(portName))
                {
                    return false;
                }

                // Looked up with the address and instance as the hex text taken from the path;
                // null when no matching service entry exists.
                var sppName = TryFindSppName(hklm, bthAddress, pnpInstance);

                // Add colons to Bluetooth address
                string bthAddressString = null;
                // An all-zero address leaves the string null. Otherwise colons are inserted from
                // the right so the earlier indexes stay valid: for 001122334455 (length 12),
                // inserts at 10, 8, 6, 4 and 2 give 00:11:22:33:44:55.
                if (!string.Equals(bthAddress, "000000000000", StringComparison.Ordinal))
                {
                    bthAddressString = bthAddress;
                    for (int i = bthAddress.Length - 2; i > 0; i -= 2)
                        bthAddressString = bthAddressString.Insert(i, ":");
                }

                // Zero means no address, so the numeric form becomes null just like the string
                // form.
                ulong? bthAddressUlong = (hexBthAddress != 0) ? (ulong?)hexBthAddress : null;

                bluetoothInfo = new BluetoothSerialPortInfo(bluetoothName, bthAddressString, bthAddressUlong, friendlyName, portName, sppName, capabilities);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches subkey names ending in BluetoothDevice_ plus hex digits and captures the hex
        /// part, which becomes the address key.
        /// </summary>
        private static readonly Regex BluetoothServiceHexRegex = new Regex(@".+BluetoothDevice_([0-9A-F]+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Get the OS' friendly name of a given Bluetooth service ID, if possible.
        /// </summary>
        private static Dictionary<ulong, string> GetBluetoothServiceNames(RegistryKeyHelper hklm)
        {
            // Keys are parsed addresses and values are the FriendlyName of the first subkey seen
            // for that address; later duplicates are ignored. An empty table is returned when
            // BTHENUM cannot be opened.
            var dict = new Dictionary<ulong, string>();

            RegistryKeyHelper bthEnum;
            if (!hklm.TryOpenSubKey(BthEnumRegistryPath, out bthEnum))
            {
                return dict;
            }

            // Searches two levels down: every child of BTHENUM, then each subkey name of that
            // child.
            foreach (var key in bthEnum.OpenSubKeys())
            {
                foreach (var subkeyName in key.SubKeyNames)
                {
                    var m = BluetoothServiceHexRegex.Match(subkeyName);
                    RegistryKeyHelper subkey;

                    if (!m.Success || !key.TryOpenSubKey(subkeyName, out subkey)) continue;

                    var friendlyName = subkey.GetValueString("FriendlyName");
                    var serviceHex = m.Groups[1].Value;
                    ulong deviceAddress;

                    // A hex part that overflows 64 bits fails TryParseHex and is skipped.
                    if (TryParseHex(serviceHex, out deviceAddress) && !dict.ContainsKey(deviceAddress))
                    {
                        dict.Add(deviceAddress, friendlyName);
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Requires an ampersand, hex digits, an underscore and hex digits at the very end of the
        /// path; groups 1 and 2 capture the address and the instance.
        /// </summary>
        private static readonly Regex BthmodemEnumPathRegex = new Regex(@".+&([0-9A-F]+)_([0-9A-F]+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex DigitsRegex = new Regex(@"\d+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Accepts only non-empty paths that start with BTHENUM\ (ignoring case) and end in the
        /// address_instance form; match is null when the prefix check fails.
        /// </summary>
        private static bool IsValidBthmodemEnumPath(string bthmodemEnumPath, out Match match)
        {
            if (string.IsNullOrEmpty(bthmodemEnumPath) ||
                !bthmodemEnumPath.StartsWith(@"BTHENUM\", StringComparison.OrdinalIgnoreCase))
            {
                match = null;
                return false;
            }

            match = BthmodemEnumPathRegex.Match(bthmodemEnumPath);
            return match.Success;
        }

        /// <summary>
        /// Hex parse without a 0x prefix, so 00000009 gives 9; non-hex text or values past 64 bits
        /// return false.
        /// </summary>
        private static bool TryParseHex(string str, out ulong value)
        {
            return ulong.TryParse(
                str,
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Decimal parse, used for PnpInstance, which GetValueString renders as invariant text.
        /// </summary>
        private static bool TryParse(string str, out ulong value)
        {
            return ulong.TryParse(
                str,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Paths are relative to HKLM. For
        /// BTHENUM\{guid}_VID&amp;...\7&amp;1&amp;0&amp;001122334455_00000009 the service is
        /// {guid}, the text between the first backslash and the first underscore;
        /// IsValidBthmodemEnumPath already guarantees both characters exist.
        /// </summary>
        private static void GetPaths(string bthmodemEnumPath, out string devicePath, out string bthPortPath)
        {
            devicePath = @"SYSTEM\CurrentControlSet\Enum\" + bthmodemEnumPath;
            var service = bthmodemEnumPath.Substring(
                bthmodemEnumPath.IndexOf(@"\") + 1,
                bthmodemEnumPath.IndexOf("_") - bthmodemEnumPath.IndexOf(@"\") - 1);

            bthPortPath = @"SYSTEM\CurrentControlSet\services\BTHPORT\Parameters\LocalServices\" + service;
        }

        /// <summary>
        /// Opens the children of key whose names pass nameCondition; a null key gives an empty
        /// array, and a child that cannot be opened is left out rather than raising an error.
        /// </summary>
        internal static RegistryKeyHelper[] SubKeysHelper(RegistryKeyHelper key, Func<string, bool> nameCondition)
            => OpenSubKeysHelper(key, SubKeyNamesHelper(key, nameCondition));

        internal static string[] SubKeyNamesHelper(RegistryKeyHelper key, Func<string, bool> nameCondition)
            => key?.SubKeyNames?.Where(x => nameCondition.Invoke(x))?.ToArray() ?? new string[0];

        internal static RegistryKeyHelper[] OpenSubKeysHelper(RegistryKeyHelper key, string[] names)
        {
            return names?.Select(n =>
            {
                RegistryKeyHelper subkey;
                if (!key.TryOpenSubKey(n, out subkey))
                    return null;

                return subkey;
            })
            .Where(sk => sk != null)
            .ToArray() ?? new RegistryKeyHelper[0];
        }

        /// <summary>
        /// Follows Devices\&lt;address&gt;\ServicesFor*\&lt;fixed service UUID&gt;\&lt;instance&gt;
        /// and returns the first non-empty PriLangServiceName found. Returns null when the address
        /// key or every matching instance key is missing.
        /// </summary>
        private static string TryFindSppName(RegistryKeyHelper hklm, string assocBdAddr, string pnpInstance)
        {
            RegistryKeyHelper devices;
            if (!hklm.TryOpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices\" + assocBdAddr,
                out devices))
            {
                return null;
            }

            var servicesPath = SubKeysHelper(devices, name => name?.StartsWith("ServicesFor", StringComparison.OrdinalIgnoreCase) ?? false);

            var uuids = GetSubKeysMany(servicesPath, name => string.Equals(name,
                        "{00001101-0000-1000-8000-00805f9b34fb}",
                        StringComparison.OrdinalIgnoreCase));

            var devs = GetSubKeysMany(uuids, name => string.Equals(name, pnpInstance, StringComparison.OrdinalIgnoreCase));

            if (devs.Length == 0) return null;

            var sppNames = devs.Select(k=> GetStringValue(k, "PriLangServiceName")).ToArray();
            return sppNames.FirstOrDefault(str => !string.IsNullOrEmpty(str));
        }

        /// <summary>
        /// Reads only binary values, decoded as ASCII with NUL padding trimmed at both ends; a
        /// string-typed or empty value returns null.
        /// </summary>
        internal static string GetStringValue(RegistryKeyHelper key, string name)
        {
            var binVal = key?.GetValueObject(name) as byte[];
            if (binVal == null || binVal.Length == 0)
                return null;

            return System.Text.Encoding.ASCII.GetString(binVal)?.Trim('\0');
        }

        /// <summary>
        /// Flattens the filtered children of every key into one array; null input gives an empty
        /// array.
        /// </summary>
        private static RegistryKeyHelper[] GetSubKeysMany(RegistryKeyHelper[] keys, Func<string, bool> nameCondition)
            => keys?.SelectMany(k => SubKeysHelper(k, nameCondition))?.ToArray() ?? new RegistryKeyHelper[0];
    }
}
