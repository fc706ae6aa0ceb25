/*
 * Tests the ZennorioUtils static helpers against registry values that each test writes itself.
 * Covered are the SilentErrorLog event with its caller info, the OS version text and build numbers
 * from CurrentVersion, typed and parsed HKLM reads, the system id from HardwareConfig or a mid.txt
 * fallback, the Windows 11 Bluetooth setting, the exception search, the TLS 1.2 switch and
 * long-path prefixes. CaptureSilentErrors subscribes only for the span of one action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Microsoft.Win32;
using Xunit;

// The tests share Mono's registry folders of the test run and the static SilentErrorLog event.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zennorio.Utils.Tests
{
    public class ZennorioUtilsTests
    {
        private const string CurrentVersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string CurrentVersionKey = @"HKEY_LOCAL_MACHINE\" + CurrentVersionPath;
        private const string BluetoothPath = @"Software\Microsoft\Windows\CurrentVersion\Bluetooth";

        /// <summary>Replaces the CurrentVersion key with the given build, UBR and product name.</summary>
        private static void WriteCurrentVersion(string currentBuild, string productName = "Windows 10 Pro")
        {
            // The key is deleted first so values from earlier tests, such as CSDVersion, do not
            // leak in.
            Registry.LocalMachine.DeleteSubKeyTree(CurrentVersionPath, false);
            // null leaves the key absent, for the missing-value cases.
            if (currentBuild == null) return;
            Registry.SetValue(CurrentVersionKey, "CurrentBuild", currentBuild);
            // The DWord 2861 appears after the dot in "(build 22631.2861)".
            Registry.SetValue(CurrentVersionKey, "UBR", 2861, RegistryValueKind.DWord);
            Registry.SetValue(CurrentVersionKey, "DisplayVersion", "23H2");
            // Without ProductName the friendly version cannot be built (see
            // OsVersion_MissingValuesGiveZeroFalseAndEmptyText).
            if (productName != null) Registry.SetValue(CurrentVersionKey, "ProductName", productName);
        }

        /// <summary>
        /// The handler is removed in finally, so a failing action cannot leave it attached to the
        /// static event and catching entries in later tests.
        /// </summary>
        private static List<(string assemblyTag, string message, Exception exception, string file, string member, int line)> CaptureSilentErrors(Action action)
        {
            var entries = new List<(string assemblyTag, string message, Exception exception, string file, string member, int line)>();
            Action<(string assemblyTag, string message, Exception exception, string file, string member, int line)> handler = entries.Add;
            ZennorioUtils.SilentErrorLog += handler;
            try { action(); }
            finally { ZennorioUtils.SilentErrorLog -= handler; }
            return entries;
        }

        [Fact]
        public void RaiseSilentErrorLog_ReachesTheSubscriberWithTheCaller()
        {
            var error = new InvalidOperationException();
            // The entry's file, member and line come from the call site, and assemblyTag from the
            // calling assembly, as the asserts below show.
            var entries = CaptureSilentErrors(() => ZennorioUtils.RaiseSilentErrorLog("Broken!", error));

            var entry = Assert.Single(entries);
            Assert.Equal("Zennorio.Utils.Tests", entry.assemblyTag);
            Assert.Equal("Broken!", entry.message);
            Assert.Same(error, entry.exception);
            Assert.EndsWith("ZennorioUtilsTests.cs", entry.file);
            Assert.Equal(nameof(RaiseSilentErrorLog_ReachesTheSubscriberWithTheCaller), entry.member);
            Assert.True(entry.line > 0);
        }

        [Fact]
        public void RaiseSilentErrorLog_SkipsEmptyEntriesAndSwallowsThrowingSubscribers()
        {
            // An empty message raises nothing on its own but is raised when an exception comes
            // with it.
            Assert.Empty(CaptureSilentErrors(() => ZennorioUtils.RaiseSilentErrorLog("")));
            Assert.Single(CaptureSilentErrors(() => ZennorioUtils.RaiseSilentErrorLog("", new Exception())));

            // The test passes only if the subscriber's exception does not escape
            // RaiseSilentErrorLog.
            Action<(string, string, Exception, string, string, int)> thrower = _ => throw new Exception();
            ZennorioUtils.SilentErrorLog += thrower;
            try { ZennorioUtils.RaiseSilentErrorLog("Broken!"); }
            finally { ZennorioUtils.SilentErrorLog -= thrower; }
        }

        [Fact]
        public void GetOSFriendlyVersion_ReadsTheVersionFromTheRegistry()
        {
            WriteCurrentVersion("22631");

            // Build 22631 is at least 22000, so "Windows 10 Pro" is shown as Windows 11.
            // "Microsoft " is prefixed, and DisplayVersion and "(build CurrentBuild.UBR)" follow.
            Assert.Equal("Microsoft Windows 11 Pro 23H2 (build 22631.2861)", ZennorioUtils.GetOSFriendlyVersion());
            Assert.Equal(22631, ZennorioUtils.TryGetOsBuildNumber());
            Assert.Equal(2861, ZennorioUtils.TryGetOsBuildNumberUbr());
            Assert.True(ZennorioUtils.IsAtLeastWin10());
        }

        [Fact]
        public void GetOSFriendlyVersion_KeepsWindows10AndServicePackBelowBuild22000()
        {
            // The name already starts with "Microsoft" and is not prefixed twice. Below build
            // 22000 it stays Windows 10, and CSDVersion follows DisplayVersion.
            WriteCurrentVersion("19045", "Microsoft Windows 10 Home");
            Registry.SetValue(CurrentVersionKey, "CSDVersion", "Service Pack 1");

            Assert.Equal("Microsoft Windows 10 Home 23H2 Service Pack 1 (build 19045.2861)", ZennorioUtils.TryGetOSFriendlyVersion());
        }

        [Fact]
        public void OsVersion_MissingValuesGiveZeroFalseAndEmptyText()
        {
            WriteCurrentVersion(null);
            Assert.Equal(0, ZennorioUtils.TryGetOsBuildNumber());
            Assert.Equal(0, ZennorioUtils.TryGetOsBuildNumberUbr());
            Assert.False(ZennorioUtils.IsAtLeastWin10());

            WriteCurrentVersion("22631", productName: null);
            // The Try variant returns "" and logs the failure instead of throwing.
            var entries = CaptureSilentErrors(() => Assert.Equal("", ZennorioUtils.TryGetOSFriendlyVersion()));
            Assert.Equal("Failed to get OS version!", Assert.Single(entries).message);
        }

        [Fact]
        public void RegistryValues_AreTypedOrParsed()
        {
            WriteCurrentVersion("22631");

            Assert.True(ZennorioUtils.TryGetValueFromHKLM(CurrentVersionPath, "DisplayVersion", out string displayVersion));
            Assert.Equal("23H2", displayVersion);
            // CurrentBuild is stored as a string, so a typed int read fails;
            // TryGetOrParseValueFromHKLM below parses it instead.
            Assert.False(ZennorioUtils.TryGetValueFromHKLM(CurrentVersionPath, "CurrentBuild", out int _));
            Assert.False(ZennorioUtils.TryGetValueFromHKLM(@"SOFTWARE\Missing", "CurrentBuild", out string _));

            Assert.True(ZennorioUtils.TryGetOrParseValueFromHKLM(CurrentVersionPath, "CurrentBuild", out var build));
            Assert.Equal(22631, build);
            // UBR is a DWord and is taken as it is.
            Assert.True(ZennorioUtils.TryGetOrParseValueFromHKLM(CurrentVersionPath, "UBR", out var ubr));
            Assert.Equal(2861, ubr);
            // "23H2" does not parse as a number.
            Assert.False(ZennorioUtils.TryGetOrParseValueFromHKLM(CurrentVersionPath, "DisplayVersion", out _));
            Assert.False(ZennorioUtils.TryGetOrParseValueFromHKLM(CurrentVersionPath, "Missing", out _));
        }

        [Fact]
        public void TryGetSystemUUID_ReadsTheHardwareConfigGuid()
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\HardwareConfig", "LastConfig", "{4c4c4544-0042-3510-8052-b4c04f4e3732}");

            // The braces are dropped and the letters uppercased.
            Assert.Equal("4C4C4544-0042-3510-8052-B4C04F4E3732", ZennorioUtils.TryGetSystemUUID(Path.GetTempPath()));
        }

        [Fact]
        public void TryGetSystemUUID_FallsBackToTheSameIdInMidTxt()
        {
            // With HardwareConfig gone, the id falls back to 32 lowercase hex digits kept in
            // mid.txt. The folder does not exist yet and is created, and a second call returns the
            // same id.
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\HardwareConfig", false);
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

            var first = ZennorioUtils.TryGetSystemUUID(dir);

            Assert.Matches("^[0-9a-f]{32}$", first);
            Assert.Equal(first, File.ReadAllText(Path.Combine(dir, "mid.txt")));
            Assert.Equal(first, ZennorioUtils.TryGetSystemUUID(dir));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TrySetWin11BluetoothDiscoveryModeToAdvanced_WritesFromBuild22000()
        {
            Registry.CurrentUser.DeleteSubKeyTree(BluetoothPath, false);
            // Below build 22000 the call succeeds without writing the key.
            WriteCurrentVersion("19045");
            Assert.True(ZennorioUtils.TrySetWin11BluetoothDiscoveryModeToAdvanced(out var exception));
            Assert.Null(exception);
            Assert.Null(Registry.CurrentUser.OpenSubKey(BluetoothPath));

            WriteCurrentVersion("22000");
            Assert.True(ZennorioUtils.TrySetWin11BluetoothDiscoveryModeToAdvanced(out exception));
            // From build 22000 it writes AdvancedDiscoveryMode as 1.
            Assert.Equal(1, Registry.GetValue(@"HKEY_CURRENT_USER\" + BluetoothPath, "AdvancedDiscoveryMode", null));

            WriteCurrentVersion(null);
            // With no build number readable it fails and reports an exception.
            Assert.False(ZennorioUtils.TrySetWin11BluetoothDiscoveryModeToAdvanced(out exception));
            Assert.NotNull(exception);
        }

        [Fact]
        public void FindFirstException_SearchesInnerAndAggregateExceptions()
        {
            var wanted = new ArgumentException();
            // The wanted exception sits as the inner exception of the AggregateException's second
            // member.
            var nested = new Exception("outer", new AggregateException(new IOException(), new Exception("inner", wanted)));

            Assert.Same(wanted, ZennorioUtils.FindFirstException<ArgumentException>(nested));
            Assert.Null(ZennorioUtils.FindFirstException<TimeoutException>(nested));
        }

        [Fact]
        public void TryApplyWin7TlsFix_SelectsTls12()
        {
            Assert.True(ZennorioUtils.TryApplyWin7TlsFix(out var exception));
            Assert.Null(exception);
            // The protocol is exactly Tls12, not merely one that includes it.
            Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
        }

        [Fact]
        public void LongPaths_PrefixOnlyRootedPathsFrom248Characters()
        {
            // 248 characters get the prefix, 247 do not.
            var longPath = "/" + new string('a', 247);
            var shortPath = "/" + new string('a', 246);

            Assert.Equal(@"\\?\" + longPath, ZennorioUtils.ToLongPath(longPath));
            // The input is trimmed before the length check, and a short path is returned without
            // the prefix.
            Assert.Equal(shortPath, ZennorioUtils.ToLongPath(" " + shortPath + " "));
            // A path that is not rooted is left alone whatever its length.
            Assert.Equal(new string('a', 300), ZennorioUtils.ToLongPath(new string('a', 300)));
            // A whitespace-only path comes back unchanged, not trimmed.
            Assert.Equal("  ", ZennorioUtils.ToLongPath("  "));

            Assert.Equal(longPath, ZennorioUtils.RemoveLongPathPrefix(ZennorioUtils.ToLongPath(longPath)));
            // A path without the prefix passes through unchanged.
            Assert.Equal(shortPath, ZennorioUtils.RemoveLongPathPrefix(shortPath));
        }
    }
}
