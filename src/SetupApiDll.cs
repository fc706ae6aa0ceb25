/*
 * Lists serial ports by enumerating the present devices of one device class through the Windows
 * SetupAPI and reading each device's registry key. QueryUsingSetupAPI opens a device information
 * set and walks it by index. It reads the PortName value from each device key, and for devices
 * that have one it calls QueryDeviceDescription and QueryDeviceHardwareId, which share one
 * reusable byte buffer. Ports whose name starts with LPT are dropped, and FindPorts sorts what
 * remains. The device information set is released in a finally block on every path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Zennorio.Utils
{
    internal static class SetupApiDll
    {
        /// <summary>
        /// Property codes for SetupDiGetDeviceRegistryProperty; only the description and
        /// hardware-ID codes are read here.
        /// </summary>
        private enum SPDRP : uint
        {
            SPDRP_DEVICEDESC = 0x00000000,
            SPDRP_HARDWAREID = 0x00000001,
            SPDRP_COMPATIBLEIDS = 0x00000002,
            SPDRP_UNUSED0 = 0x00000003,
            SPDRP_SERVICE = 0x00000004,
            SPDRP_UNUSED1 = 0x00000005,
            SPDRP_UNUSED2 = 0x00000006,
            SPDRP_CLASS = 0x00000007,
            SPDRP_CLASSGUID = 0x00000008,
            SPDRP_DRIVER = 0x00000009,
            SPDRP_CONFIGFLAGS = 0x0000000A,
            SPDRP_MFG = 0x0000000B,
            SPDRP_FRIENDLYNAME = 0x0000000C,
            SPDRP_LOCATION_INFORMATION = 0x0000000D,
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E,
            SPDRP_CAPABILITIES = 0x0000000F,
            SPDRP_UI_NUMBER = 0x00000010,
            SPDRP_UPPERFILTERS = 0x00000011,
            SPDRP_LOWERFILTERS = 0x00000012,
            SPDRP_BUSTYPEGUID = 0x00000013,
            SPDRP_LEGACYBUSTYPE = 0x00000014,
            SPDRP_BUSNUMBER = 0x00000015,
            SPDRP_ENUMERATOR_NAME = 0x00000016,
            SPDRP_SECURITY = 0x00000017,
            SPDRP_SECURITY_SDS = 0x00000018,
            SPDRP_DEVTYPE = 0x00000019,
            SPDRP_EXCLUSIVE = 0x0000001A,
            SPDRP_CHARACTERISTICS = 0x0000001B,
            SPDRP_ADDRESS = 0x0000001C,
            SPDRP_UI_NUMBER_DESC_FORMAT = 0X0000001D,
            SPDRP_DEVICE_POWER_DATA = 0x0000001E,
            SPDRP_REMOVAL_POLICY = 0x0000001F,
            SPDRP_REMOVAL_POLICY_HW_DEFAULT = 0x00000020,
            SPDRP_REMOVAL_POLICY_OVERRIDE = 0x00000021,
            SPDRP_INSTALL_STATE = 0x00000022,
            SPDRP_LOCATION_PATHS = 0x00000023
        }

        /// <summary>
        /// Mirrors the native device info record; cbSize must be set to the marshalled size before
        /// enumeration or the native calls reject it.
        /// </summary>
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        private enum DICS_FLAG : int
        {
            DICS_FLAG_GLOBAL = 0x00000001,         // Make change in all hardware profiles
            DICS_FLAG_CONFIGSPECIFIC = 0x00000002, // Make change in specified profile only
            DICS_FLAG_CONFIGGENERAL = 0x00000004   // 1 or more hardware profile-specific flags are different
        }

        private enum DIREG : int
        {
            DIREG_DEV = 0x00000001,  // Open/Create/Delete device key
            DIREG_DRV = 0x00000002,  // Open/Create/Delete driver key
            DIREG_BOTH = 0x00000004, // Delete both driver and Device key
        }

        /// <summary>
        /// Bit flags that can be combined; FindPorts passes only DIGCF_PRESENT.
        /// </summary>
        [Flags]
        private enum DiGetClassFlags : uint
        {
            DIGCF_DEFAULT = 0x00000001,      // only valid with DIGCF_DEVICEINTERFACE
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
            DIGCF_DEVICEINTERFACE = 0x00000010
        }

        /// <summary>
        /// The Enumerator argument is passed as null here, so devices from every enumerator in the
        /// class are returned.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevs(
           ref Guid ClassGuid,
           [MarshalAs(UnmanagedType.LPTStr)] string Enumerator,
           IntPtr hwndParent,
           uint Flags
        );

        /// <summary>
        /// Returns false once MemberIndex passes the last device, which is how the enumeration loop
        /// normally ends.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(
            IntPtr DeviceInfoSet,
            uint MemberIndex,
            ref SP_DEVINFO_DATA DeviceInfoData
        );

        /// <summary>
        /// Returns a raw registry key handle, or INVALID_HANDLE_VALUE on failure.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiOpenDevRegKey(
            IntPtr hDeviceInfoSet,
            ref SP_DEVINFO_DATA deviceInfoData,
            DICS_FLAG scope,
            int hwProfile,
            DIREG keyType,
            int samDesired
        );

        /// <summary>
        /// Overload for the second call: it receives the value's data type and fills a managed byte
        /// array.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
        private static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr deviceInfoSet,
            ref SP_DEVINFO_DATA deviceInfoData,
            SPDRP property,
            out uint propertyRegDataType,
            byte[] propertyBuffer,
            uint propertyBufferSize,
            out uint requiredSize);

        /// <summary>
        /// Overload for the size probe: with null pointers and a zero size the call fails with
        /// ERROR_INSUFFICIENT_BUFFER while reporting the needed byte count in requiredSize.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
        private static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr deviceInfoSet,
            ref SP_DEVINFO_DATA deviceInfoData,
            SPDRP property,
            IntPtr propertyRegDataType,
            IntPtr propertyBuffer,
            uint propertyBufferSize,
            out uint requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// A handle of -1 is the failure value compared against the results of SetupDiGetClassDevs
        /// and SetupDiOpenDevRegKey.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private static readonly int KEY_QUERY_VALUE = 0x0001;
        private static readonly int ERROR_INSUFFICIENT_BUFFER = 0x7A;
        private static readonly Guid GUID_DEVINTERFACE_SERENUM_BUS_ENUMERATOR = new Guid("4D36E978-E325-11CE-BFC1-08002BE10318");
        private static readonly uint REG_SZ = 0x00000001;
        private const uint REG_MULTI_SZ = 0x00000007;
        /// <summary>
        /// Computed once from the marshalled layout, which differs between 32-bit and 64-bit
        /// processes because of the IntPtr field.
        /// </summary>
        private static readonly uint SP_DEVINFO_DATA_Size = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
        /// <summary>
        /// Separator used to split the multi-string hardware ID list.
        /// </summary>
        private static readonly char[] NullChar = new[] { '\0' };


        /// <summary>
        /// Reads the device description in two steps: a probe for the byte size, growing the shared
        /// buffer if needed, then a fetch decoded as UTF-16. Returns false if either call fails for
        /// another reason or if the value is not a plain string.
        /// </summary>
        private static bool QueryDeviceDescription(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, ref byte[] lastBuffer, out string description)
        {
            description = "";

            uint requiredSize;
            // The probe is expected to fail; only a failure other than insufficient buffer means
            // the property can't be read.
            if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, SPDRP.SPDRP_DEVICEDESC,
                    IntPtr.Zero, IntPtr.Zero, 0, out requiredSize)
                && Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
            {
                return false;
            }

            // Reuses the caller's buffer across devices and reallocates only when a larger one is
            // needed; a 40-byte value with a 64-byte buffer keeps the old buffer.
            if ((lastBuffer?.Length ?? 0) < (int)requiredSize)
            {
                lastBuffer = new byte[(int)requiredSize];
            }

            uint propertyRegDataType;
            if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, SPDRP.SPDRP_DEVICEDESC,
                    out propertyRegDataType, lastBuffer, requiredSize, out requiredSize)
                || propertyRegDataType != REG_SZ)
            {
                return false;
            }

            // Decodes only the requiredSize bytes just written, so leftover bytes from an earlier,
            // longer value in the reused buffer are ignored, then strips the terminator and
            // whitespace.
            description = Encoding.Unicode.GetString(lastBuffer, 0, (int)requiredSize).TrimEnd('\0').Trim();

            return true;
        }


        /// <summary>
        /// Same two-step read as QueryDeviceDescription, but for the hardware ID property, which
        /// must be a multi-string: several null-terminated strings followed by an extra null.
        /// </summary>
        private static bool QueryDeviceHardwareId(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, ref byte[] lastBuffer, out string[] hardwareIDs)
        {
            hardwareIDs = Array.Empty<string>();

            uint requiredSize;
            if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, SPDRP.SPDRP_HARDWAREID,
                    IntPtr.Zero, IntPtr.Zero, 0, out requiredSize)
                && Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
            {
                return false;
            }

            if ((lastBuffer?.Length ?? 0) < requiredSize)
            {
                lastBuffer = new byte[requiredSize];
            }

            uint propertyRegDataType;
            if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, SPDRP.SPDRP_HARDWAREID,
                    out propertyRegDataType, lastBuffer, requiredSize, out requiredSize)
                || propertyRegDataType != REG_MULTI_SZ)
            {
                return false;
            }

            var rawIds = Encoding.Unicode.GetString(lastBuffer, 0, (int)requiredSize);
            // Splitting on null with RemoveEmptyEntries drops the empty pieces left by the
            // terminators, so A, null, B, null, null gives the two IDs A and B.
            hardwareIDs = rawIds.Split(NullChar, StringSplitOptions.RemoveEmptyEntries);

            return true;
        }


        /// <summary>
        /// Collects ports for one class GUID and flag set; returns false with an empty array when
        /// the set can't be opened or when any exception is raised while enumerating.
        /// </summary>
        private static bool QueryUsingSetupAPI(Guid guid, DiGetClassFlags flags, out SerialPortInfo[] ports)
        {
            var deviceInfoSet = IntPtr.Zero;
            var result = new List<SerialPortInfo>();

            try
            {
                deviceInfoSet = SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, (uint)flags);
                if (deviceInfoSet == INVALID_HANDLE_VALUE)
                {
                    ports = new SerialPortInfo[0];
                    return false;
                }

                var deviceInfoData = new SP_DEVINFO_DATA
                {
                    cbSize = SP_DEVINFO_DATA_Size
                };

                // Shared by the description and hardware ID reads of every device, so later
                // devices usually need no new allocation.
                byte[] lastBuffer = null;

                // Open-ended index loop; a failed SetupDiEnumDeviceInfo is its normal exit.
                for (uint i = 0;; ++i)
                {
                    if (!SetupDiEnumDeviceInfo(deviceInfoSet, i, ref deviceInfoData))
                    {
                        break;
                    }

                    var hDeviceRegistryKey = SetupDiOpenDevRegKey(deviceInfoSet, ref deviceInfoData,
                        DICS_FLAG.DICS_FLAG_GLOBAL, 0, DIREG.DIREG_DEV, KEY_QUERY_VALUE);

                    // A device without an openable key is skipped, and the scan continues.
                    if (hDeviceRegistryKey == INVALID_HANDLE_VALUE)
                    {
                        continue;
                    }

                    // The using block disposes the key at the end of each iteration, including on
                    // the continue path below.
                    using (var deviceKey = RegistryKeyHelper.FromHandle(hDeviceRegistryKey, true))
                    {
                        var portName = deviceKey.GetValueString("PortName");
                        // Devices with no PortName value are not listed.
                        if (string.IsNullOrEmpty(portName))
                        {
                            continue;
                        }

                        // A device whose description can't be read is left out entirely.
                        if (QueryDeviceDescription(deviceInfoSet, ref deviceInfoData, ref lastBuffer, out var description))
                        {
                            // The result is not checked: on failure hardwareIDs stays an empty
                            // array and the port is still added.
                            QueryDeviceHardwareId(deviceInfoSet, ref deviceInfoData, ref lastBuffer, out var hardwareIDs);

                            result.Add(new SerialPortInfo(portName, description, hardwareIDs: hardwareIDs));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to get ports!", exception);
                ports = new SerialPortInfo[0];
                return false;
            }
            finally
            {
                try
                {
                    // Runs on every exit path, including the invalid-handle return; errors while
                    // releasing are swallowed so they can't replace the method's result.
                    SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }
                catch
                {
                    // ignored
                }
            }

            // Drops ports named like LPT1, ignoring case; everything else is returned.
            ports = result.Where(p => !p.PortName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)).ToArray();
            return true;
        }


        /// <summary>
        /// Lists the available ports. This only lists the ports which actually exist as devices, so the application should (if capable) handles appearing / disappearing ports.
        /// </summary>
        /// <returns>Sorted list of available ports</returns>
        internal static SerialPortInfo[] FindPorts()
        {
            // Asks only for devices that are currently present.
            if (!QueryUsingSetupAPI(GUID_DEVINTERFACE_SERENUM_BUS_ENUMERATOR,
                    DiGetClassFlags.DIGCF_PRESENT, out var result))
            {
                return new SerialPortInfo[0];
            }

            // Array.Sort orders the ports by SerialPortInfo's own comparison.
            Array.Sort(result);

            return result;
        }
    }
}
