/*
 * Tests DirectorySize in a fresh temp folder per test, filled with equal-size files whose last
 * write times are set some minutes in the past. With a 1 MB quota, two files are over it and one
 * is under, so each test shows which files EnforceQuota deletes first: by name by default, or by
 * last write time when asked. Subfolders count only when recursive is set. Also covers an
 * undefined age source, a missing folder, and the size and free-space reads.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Zennorio.Utils.Tests
{
    public class DirectorySizeTests : IDisposable
    {
        /// <summary>
        /// 614400 bytes. Two files (1228800) exceed 1 MB and one stays under it, whether a MB is
        /// 1000000 or 1048576 bytes.
        /// </summary>
        private const int FileSize = 600 * 1024;

        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public DirectorySizeTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        private void WriteFile(string name, int minutesOld)
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[FileSize]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesOld));
        }

        /// <summary>
        /// Paths relative to the test folder, sorted so the comparison does not depend on
        /// enumeration order.
        /// </summary>
        private string[] Remaining()
            => Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f).ToArray();

        [Fact]
        public void EnforceQuota_DeletesTheFirstFilesByNameUntilUnderTheQuota()
        {
            WriteFile("a.log", 1);
            WriteFile("b.log", 2);
            WriteFile("c.log", 3);

            // a.log is the newest and c.log the oldest, yet a and b are deleted, so the default
            // order is by name, not by age.
            DirectorySize.EnforceQuota(dir, maxSizeMB: 1);

            Assert.Equal(new[] { "c.log" }, Remaining());
        }

        [Fact]
        public void EnforceQuota_ByLastWriteTimeAndRecursively()
        {
            WriteFile("a.log", 1);
            WriteFile("b.log", 3);
            WriteFile(Path.Combine("sub", "c.log"), 2);

            // Without recursion only a.log and b.log count (1200 KB). The older b.log goes, and
            // sub/c.log is left alone.
            DirectorySize.EnforceQuota(dir, maxSizeMB: 1, fileAgeSource: DirectorySize.FileAgeSource.LastWriteTime);
            Assert.Equal(new[] { "a.log", Path.Combine("sub", "c.log") }, Remaining());

            // With recursion, a.log and sub/c.log total 1200 KB, and the older sub/c.log (2
            // minutes) is deleted.
            DirectorySize.EnforceQuota(dir, maxSizeMB: 1, recursive: true, fileAgeSource: DirectorySize.FileAgeSource.LastWriteTime);
            Assert.Equal(new[] { "a.log" }, Remaining());
        }

        [Fact]
        public void EnforceQuota_RejectsAnUndefinedSourceAndSkipsAMissingFolder()
        {
            // 7 is no defined FileAgeSource member, so the argument is rejected.
            Assert.Throws<ArgumentException>(() => DirectorySize.EnforceQuota(dir, fileAgeSource: (DirectorySize.FileAgeSource)7));

            // A folder that does not exist returns without throwing, even with a quota of 0.
            DirectorySize.EnforceQuota(Path.Combine(dir, "missing"), 0);
        }

        [Fact]
        public void GetDirSizeBytes_SumsAllFilesAndGetFreeSpaceBytesReadsTheDrive()
        {
            WriteFile("a.log", 1);
            WriteFile(Path.Combine("sub", "b.log"), 1);

            Assert.Equal(2L * FileSize, DirectorySize.GetDirSizeBytes(dir));
            // A missing folder sizes as 0 rather than throwing.
            Assert.Equal(0, DirectorySize.GetDirSizeBytes(Path.Combine(dir, "missing")));
            Assert.True(DirectorySize.GetFreeSpaceBytes(dir) > 0);
            Assert.Throws<ArgumentException>(() => DirectorySize.GetFreeSpaceBytes(""));
        }
    }
}
