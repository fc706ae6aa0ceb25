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

        /// <summary>Replaces the CurrentVersion key with the given build, UBR and product name.</summary>
        private static void WriteCurrentVersion(string currentBuild, string productName = "Windows 10 Pro")
        {
            Registry.LocalMachine.DeleteSubKeyTree(CurrentVersionPath, false);
            if (currentBuild == null) return;
            Registry.SetValue(CurrentVersionKey, "CurrentBuild", currentBuild);
            Registry.SetValue(CurrentVersionKey, "UBR", 2861, RegistryValueKind.DWord);
            Registry.SetValue(CurrentVersionKey, "DisplayVersion", "23H2");
            if (productName != null) Registry.SetValue(CurrentVersionKey, "ProductName", productName);
        }

        [Fact]
        public void GetOSFriendlyVersion_ReadsTheVersionFromTheRegistry()
        {
            WriteCurrentVersion("22631");

            Assert.Equal("Microsoft Windows 11 Pro 23H2 (build 22631.2861)", ZennorioUtils.GetOSFriendlyVersion());
        }
    }
}
