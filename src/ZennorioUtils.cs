/*
 * Shared helpers for error reporting, Windows version and machine identity lookups, long-path
 * handling, exception searching and a few system settings. Most of the lookups read HKLM through
 * TryGetObjectFromHKLM, which turns any failure into a false result. The Try methods pass
 * exceptions to RaiseSilentErrorLog, which forwards them to subscribers of SilentErrorLog instead
 * of throwing. The machine ID is resolved in a fixed order: the registry hardware config GUID,
 * then the WMI product UUID, then a GUID kept in a file under the given app-data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Win32;

namespace Zennorio.Utils
{
    public static class ZennorioUtils
    {
        /// <summary>
        /// Rooted paths of this length or longer get the long-path prefix in ToLongPath.
        /// </summary>
        private const int MAX_PATH = 248;
        /// <summary>
        /// Extended-length prefix; UncPrefix is its form for network shares.
        /// </summary>
        private const string Prefix = @"\\?\";
        private const string UncPrefix = Prefix + @"UNC\";

        /// <summary>
        /// Serializes handler calls, so subscribers never receive two log events from this class at
        /// once.
        /// </summary>
        private static readonly object silentErrorLogSync = new object();

        /// <summary>
        /// Receives each silent error with its caller's file, member and line, which the compiler
        /// fills in through RaiseSilentErrorLog's caller-info attributes.
        /// </summary>
        public static event Action<(string assemblyTag, string message, Exception exception, string file, string member, int line)> SilentErrorLog;


        /// <summary>
        /// Never throws: a call with no message and no exception is dropped, and any exception from
        /// a handler is swallowed.
        /// </summary>
        public static void RaiseSilentErrorLog(string message, Exception exception = null, string assemblyTag = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            try
            {
                if (string.IsNullOrEmpty(message) && exception == null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(assemblyTag))
                {
                    // The default tag is the name of the assembly that called this method, so
                    // reports from different assemblies can be told apart.
                    assemblyTag = Assembly.GetCallingAssembly().GetName().Name;
                }

                lock (silentErrorLogSync)
                {
                    // Handlers run inside the lock, so a slow handler delays every other thread
                    // that reports an error.
                    SilentErrorLog?.Invoke((assemblyTag, message, exception, file, member, line));
                }
            }
            catch
            {
                // ignored
            }
        }


        public static string TryGetOSFriendlyVersion()
        {
            try
            {
                // Wraps GetOSFriendlyVersion so callers get an empty string instead of an
                // exception.
                return GetOSFriendlyVersion() ?? string.Empty;
            }
            catch (Exception exception)
            {
                RaiseSilentErrorLog("Failed to get OS version!", exception);
                return string.Empty;
            }
        }


        /// <summary>
        /// Builds a name such as 'Microsoft Windows 10 Pro 22H2 (build 19045.3803)' from registry
        /// values; parts that are missing or blank are left out through PrefixIfNotBlank.
        /// </summary>
        public static string GetOSFriendlyVersion()
        {
            const string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

            TryGetValueFromHKLM<string>(path, "ProductName", out var productName);
            TryGetValueFromHKLM(path, "DisplayVersion", out string displayVersion);
            TryGetValueFromHKLM(path, "CurrentBuild", out string currentBuild);
            TryGetValueFromHKLM(path, "CSDVersion", out string csdVersion);
            // UBR is read as int because the generic lookup matches only the stored type; any
            // other stored type leaves it null.
            TryGetValueFromHKLM(path, "UBR", out int? ubr);

            if (productName != null
                && !productName.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
            {
                productName = "Microsoft " + productName;
            }

            // For builds of 22000 or higher, 'Windows 10' in the product name is replaced with
            // 'Windows 11'.
            if (int.TryParse(currentBuild, NumberStyles.Integer, CultureInfo.InvariantCulture, out var currBuildInt)
                && currBuildInt >= 22000)
            {
                productName = productName.Replace("Windows 10", "Windows 11");
            }

            // The update revision joins the build with a dot, so build 22631 with UBR 2861 gives
            // '(build 22631.2861)'.
            return $"{productName}{PrefixIfNotBlank(displayVersion)}{PrefixIfNotBlank(csdVersion)}" +
                   $" (build {currentBuild}{PrefixIfNotBlank(ubr?.ToString(CultureInfo.InvariantCulture), '.')})";
        }


        /// <summary>
        /// Returns 0 when the value is missing or is not an integer string.
        /// </summary>
        public static int TryGetOsBuildNumber()
        {
            const string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

            if (!TryGetValueFromHKLM(path, "CurrentBuild", out string currentBuild)
                || !int.TryParse(currentBuild, NumberStyles.Integer, CultureInfo.InvariantCulture, out var osBuildNumber))
            {
                return 0;
            }

            return osBuildNumber;
        }


        public static int TryGetOsBuildNumberUbr()
        {
            const string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

            // Only an int-typed registry value counts; anything else gives 0.
            if (!TryGetValueFromHKLM(path, "UBR", out int ubr))
            {
                return 0;
            }

            return ubr;
        }

        
        /// <summary>
        /// Never throws; an empty string means no identifier was found.
        /// </summary>
        public static string TryGetSystemUUID(string appDataDirPath)
        {
            try
            {
                return GetSystemUUID(appDataDirPath) ?? string.Empty;
            }
            catch (Exception exception)
            {
                RaiseSilentErrorLog("Failed to get system UUID!", exception);
                return string.Empty;
            }
        }


        /// <summary>
        /// see:
        /// https://learn.microsoft.com/en-us/archive/msdn-magazine/2016/february/windows-with-c-provisioning-a-guid-for-a-windows-10-installation
        /// </summary>
        private static string GetSystemUUID(string appDataDirPath)
        {
            // Desktop PC: newest trusted device GUID
            // Tablet:     newest trusted device GUID recorded at last docking
            if (TryGetHardwareConfigGuidFromRegistry(out var hardwareConfigGuid))
            {
                // The registry hardware config GUID takes precedence when present.
                return hardwareConfigGuid;
            }

            try
            {
                var uuids = new List<string>();
                // Placeholder values are filtered out by IsUsableId, and only the first usable
                // UUID is used.
                AppendWmiStringUUIDs("Win32_ComputerSystemProduct", "UUID", uuids);
                if (uuids.Count > 0)
                {
                    return uuids[0];
                }
            }
            catch (Exception exception)
            {
                RaiseSilentErrorLog("Failed to get Win32_ComputerSystemProduct/UUID!", exception);
            }

            // The last fallback creates the file with a new GUID if it is empty, so the ID stays
            // the same across runs.
            try
            {
                //from app data file
                return LoadMachineIdFromAppData(appDataDirPath);
            }
            catch (Exception exception)
            {
                RaiseSilentErrorLog("Failed to load or create machine id!", exception);
            }

            // Reached only when the file fallback throws.
            return null;
        }


        private static void AppendWmiStringUUIDs(string wmiClassName, string wmiPropertyName, List<string> results)
        {
            // The query is built by joining the two arguments into the SELECT text.
            using (var searcher = new ManagementObjectSearcher("SELECT " + wmiPropertyName + " FROM " + wmiClassName))
            using (var data = searcher.Get())
            {
                foreach (var o in data)
                {
                    try
                    {
                        var wmiPropertyValue = o[wmiPropertyName] as string;
                        if (IsUsableId(wmiPropertyValue))
                        {
                            results.Add(wmiPropertyValue);
                        }
                    }
                    finally
                    {
                        // Each WMI object is disposed even when reading its property throws.
                        o.Dispose();
                    }
                }
            }
        }


        /// <summary>
        /// Rejects blank values and placeholder IDs: values made only of zeros or only of F, with
        /// or without dashes, and fixed filler texts.
        /// </summary>
        private static bool IsUsableId(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return false;
            }

            var t = str.Trim();

            // Dashes are allowed so that a GUID-shaped '00000000-0000-0000-0000-000000000000' is
            // rejected too.
            if (t.All(ch => ch == '0' || ch == '-'))
            {
                return false;
            }

            if (t.All(ch => char.ToUpperInvariant(ch) == 'F' || ch == '-'))
            {
                return false;
            }

            if (string.Equals(t, "To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "To be filled by OEM", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "NULL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "None", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }


        private static bool TryGetHardwareConfigGuidFromRegistry(out string guid)
        {
            guid = null;

            try
            {
                if (!TryGetValueFromHKLM(@"SYSTEM\HardwareConfig", "LastConfig", out guid)
                    || string.IsNullOrWhiteSpace(guid))
                {
                    return false;
                }

                //Windows 10 returns guid with brackets. We need to remove them.
                if (guid.First() == '{' && guid.Last() == '}')
                {
                    // '{ABC}' becomes 'ABC'; values without braces pass through unchanged.
                    guid = guid.Substring(1, guid.Length - 2);
                }

                // Upper case gives one spelling for the same GUID however it was stored.
                guid = guid.ToUpperInvariant();

                return true;
            }
            catch (Exception exception)
            {
                RaiseSilentErrorLog("Failed to read hardware config GUID!", exception);
                return false;
            }
        }


        private static string LoadMachineIdFromAppData(string appDataDirPath)
        {
            // Creates the folder if it is absent and does nothing if it exists.
            Directory.CreateDirectory(appDataDirPath);

            var appDataFilePath = Path.Combine(appDataDirPath, "mid.txt");

            // FileShare.None keeps other processes from opening the file while it is created and
            // read.
            using (var fileStream = new FileStream(appDataFilePath,
                       FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                if (fileStream.Length == 0)
                {
                    // The 'n' format gives 32 hex digits without dashes.
                    var newGuidStr = Guid.NewGuid().ToString("n", CultureInfo.InvariantCulture);
                    var data = Encoding.ASCII.GetBytes(newGuidStr);

                    fileStream.Write(data, 0, data.Length);
                    // Rewinds so the reader below returns the ID just written.
                    fileStream.Position = 0;
                }

                // Disposing the reader also disposes the file stream it wraps.
                using (var streamReader = new StreamReader(fileStream))
                {
                    var fileContents = streamReader.ReadToEnd();
                    return fileContents.Trim();
                }
            }
        }


        /// <summary>
        /// Depth-first search: checks the exception itself, then each inner exception of an
        /// AggregateException in order, and otherwise follows the InnerException chain; returns
        /// null if nothing matches.
        /// </summary>
        public static TException FindFirstException<TException>(Exception exception) where TException : Exception
        {
            if (exception == null)
            {
                return default;
            }

            if (exception is TException result)
            {
                return result;
            }

            if (exception is AggregateException aggregateException)
            {
                for (var i = 0; i < aggregateException.InnerExceptions.Count; i++)
                {
                    var inner = FindFirstException<TException>(aggregateException.InnerExceptions[i]);
                    if (inner != null)
                    {
                        return inner;
                    }
                }

                // An AggregateException's own InnerException is not followed separately, because
                // it is the first of its InnerExceptions.
                return default;
            }

            return FindFirstException<TException>(exception.InnerException);
        }


        /// <summary>
        /// see: https://stackoverflow.com/a/47709624
        /// </summary>
        public static bool TryApplyWin7TlsFix(out Exception exception)
        {
            exception = null;

            try
            {
                // Sets process-wide defaults for later connections; assigning Tls12 alone replaces
                // any other enabled protocols.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }


        /// <summary>
        /// Adds the extended-length prefix only to rooted paths of 248 characters or more; shorter
        /// and already-prefixed paths come back only trimmed.
        /// </summary>
        public static string ToLongPath(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return fullPath;
            }

            var trimmed = fullPath.Trim();

            if (trimmed.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return trimmed;
            }

            if (!Path.IsPathRooted(trimmed))
            {
                // Relative paths are returned exactly as given, without trimming.
                return fullPath;
            }

            if (trimmed.Length >= MAX_PATH)
            {
                // A network share path \\server\share takes the UNC form \\?\UNC\server\share:
                return trimmed.StartsWith(@"\\", StringComparison.Ordinal) ? UncPrefix + trimmed.Substring(2) : Prefix + trimmed;
            }

            return trimmed;
        }


        public static string RemoveLongPathPrefix(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // An empty trim set trims whitespace, the same as TrimStart().
            var pathTrm = path.TrimStart(new char[0]);

            if (!pathTrm.StartsWith(Prefix, StringComparison.Ordinal))
            {
                // Input without the prefix is returned exactly as given, including any leading
                // whitespace.
                return path;
            }

            // The UNC form \\?\UNC\server\share goes back to \\server\share:
            return pathTrm.StartsWith(UncPrefix, StringComparison.Ordinal) ? @"\\" + pathTrm.Substring(UncPrefix.Length) : pathTrm.Substring(Prefix.Length);
        }


        /// <summary>
        /// Succeeds only if the stored value already has type T, with no conversion, so a number
        /// stored as a string and requested as int fails.
        /// </summary>
        public static bool TryGetValueFromHKLM<T>(string path, string key, out T value)
        {
            if (TryGetObjectFromHKLM(path, key, out var obj) && obj is T t)
            {
                value = t;
                return true;
            }

            value = default;
            return false;
        }


        /// <summary>
        /// Accepts an integer value or a string that parses as an integer, such as CurrentBuild
        /// stored as the text '19045'.
        /// </summary>
        public static bool TryGetOrParseValueFromHKLM(string path, string key, out int value)
        {
            value = 0;

            if (!TryGetObjectFromHKLM(path, key, out var obj))
            {
                return false;
            }

            if (obj is int intValue)
            {
                value = intValue;
                return true;
            }

            if (obj is string strValue && int.TryParse(strValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt))
            {
                value = parsedInt;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Turns a missing key, a missing value or any registry exception into false with a null
        /// value.
        /// </summary>
        private static bool TryGetObjectFromHKLM(string path, string key, out object value)
        {
            value = null;

            try
            {
                var registryKey = Registry.LocalMachine.OpenSubKey(path);

                if (registryKey == null)
                {
                    return false;
                }

                using (registryKey)
                {
                    var objValue = registryKey.GetValue(key);
                    if (objValue != null)
                    {
                        value = objValue;
                        return true;
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// 'x' gives ' x', and null or blank gives an empty string, so missing parts leave no stray
        /// separators.
        /// </summary>
        internal static string PrefixIfNotBlank(string str, char prefix = ' ')
        {
            if (!string.IsNullOrWhiteSpace(str))
            {
                return prefix + str.Trim();
            }

            return string.Empty;
        }


        public static bool IsAtLeastWin10()
        {
            try
            {
                const string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                const string key = "CurrentBuild";
                const int win10Build = 10240;

                // Returns false when the build can't be read or parsed.
                if (!TryGetOrParseValueFromHKLM(path, key, out var currBuild))
                {
                    return false;
                }

                return currBuild >= win10Build;
            }
            catch (Exception exception)
            {
                RaiseSilentErrorLog("Failed to detect Windows version!", exception);
            }

            return false;
        }


        /// <summary>
        /// Writes AdvancedDiscoveryMode = 1 for the current user on build 22000 or later; older
        /// builds return true with no change. Returns false with the exception when the build can't
        /// be read or the write fails.
        /// </summary>
        public static bool TrySetWin11BluetoothDiscoveryModeToAdvanced(out Exception exception)
        {
            exception = null;

            try
            {
                const string rgPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                const string rgKey = "CurrentBuild";
                const int win11Build = 22000;

                if (!TryGetOrParseValueFromHKLM(rgPath, rgKey, out var currBuild))
                {
                    exception = new Exception($"Failed to find or parse registry key!");
                    return false;
                }

                var isWin11 = currBuild >= win11Build;
                if (!isWin11)
                {
                    return true;
                }

                const string bluetoothPath = @"Software\Microsoft\Windows\CurrentVersion\Bluetooth";
                const int advancedDiscoveryMode = 1;

                // Registry.SetValue creates the key if it does not exist.
                Registry.SetValue($"HKEY_CURRENT_USER\\{bluetoothPath}", "AdvancedDiscoveryMode", advancedDiscoveryMode, RegistryValueKind.DWord);

                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }
    }
}
