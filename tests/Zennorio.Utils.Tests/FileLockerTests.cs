/*
 * Tests FileLocker on files in a fresh temp folder per test. A lock keeps other writers out until
 * it is disposed, while OpenLockedFileForReading can still read the file. Failed content checks
 * throw UserFacingIOException with the specific cause in OSError, and they release the file.
 * SimulateOpen and SimulateCreate give one stream wrapper at a time over the locked file; it
 * refuses writes when opened read-only and stops working after disposal. Other tests cover
 * temporary files, CopyTo, error messages and path comparison.
 */
using System;
using System.IO;
using Xunit;

namespace Zennorio.Utils.Tests
{
    public class FileLockerTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public FileLockerTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        private string WriteFile(string name, params byte[] content)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Sets all four flags. The first flag makes an empty file fail and the fourth a file of
        /// only zero bytes, as Lock_FailsEachEnsureFlagWithItsCause shows.
        /// </summary>
        private static FileLocker LockAll(string path) => FileLocker.Lock(path, FileMode.Open, true, true, true, true);

        /// <summary>
        /// The reader is not disposed here; the caller's using block owns the stream.
        /// </summary>
        private static string ReadAll(Stream stream) => new StreamReader(stream).ReadToEnd();

        [Fact]
        public void Lock_KeepsOthersFromWritingUntilDisposed()
        {
            var path = WriteFile("data.txt", (byte)'a');

            using (var locker = LockAll(path))
            {
                Assert.True(locker.PathEquals(path));
                // Even a writer that offers full sharing is refused while the lock is held.
                Assert.ThrowsAny<IOException>(() => new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite));
                using (var reader = FileLocker.OpenLockedFileForReading(path))
                    Assert.Equal("a", ReadAll(reader));
            }

            // After disposal a plain write open succeeds, which shows the lock was released.
            new FileStream(path, FileMode.Open, FileAccess.Write).Dispose();
        }

        [Fact]
        public void Lock_FailsEachEnsureFlagWithItsCause()
        {
            var empty = WriteFile("empty.txt");
            var zeroes = WriteFile("zeroes.txt", 0, 0);

            // An empty file fails the first flag.
            var emptyError = Assert.Throws<FileLocker.UserFacingIOException>(() => FileLocker.Lock(empty, FileMode.Open, true, false, false, false));
            Assert.IsType<FileLocker.EmptyFileException>(emptyError.OSError);
            // Two zero bytes pass the non-empty check but fail the fourth flag.
            var zeroError = Assert.Throws<FileLocker.UserFacingIOException>(() => FileLocker.Lock(zeroes, FileMode.Open, false, false, false, true));
            Assert.IsType<FileLocker.FileContainsOnlyZeroesException>(zeroError.OSError);
            // TryLock returns null instead of throwing.
            Assert.Null(FileLocker.TryLock(empty, FileMode.Open, true, false, false, false));

            // The lock of a failed check is released.
            LockAll(WriteFile("zeroes.txt", 1)).Dispose();
        }

        [Fact]
        public void Lock_CreatesTheDirectoryAndRemovesReadOnly()
        {
            var created = Path.Combine(dir, "new", "file.txt");
            // The "new" folder does not exist, so the file can only appear if Lock creates the
            // directory.
            FileLocker.Lock(created, FileMode.CreateNew, false, true, true, false).Dispose();
            Assert.True(File.Exists(created));

            var readOnly = WriteFile("readonly.txt", 1);
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            // LockAll on a read-only file succeeds and clears the attribute.
            LockAll(readOnly).Dispose();
            Assert.Equal(0, (int)(File.GetAttributes(readOnly) & FileAttributes.ReadOnly));
        }

        [Fact]
        public void Lock_AppendKeepsTheContentAndStartsAtItsEnd()
        {
            var path = WriteFile("log.txt", (byte)'a');

            // The first argument false opens the wrapper writable. Current keeps the position at
            // the end, where Append left it, so 'b' lands after 'a'.
            using (var locker = FileLocker.Lock(path, FileMode.Append, true, true, true, true))
            using (var stream = locker.SimulateOpen(false, SeekOrigin.Current))
                stream.WriteByte((byte)'b');

            Assert.Equal("ab", File.ReadAllText(path));
        }

        [Fact]
        public void LockTemporaryFile_IsDeletedByDeleteAndDispose()
        {
            var locker = FileLocker.LockTemporaryFile(true);
            var path = locker.FullPath;
            Assert.StartsWith(Path.GetTempPath(), path);
            Assert.True(File.Exists(path));

            // DeleteAndDispose removes the temporary file as well as releasing it.
            locker.DeleteAndDispose(true);

            Assert.False(File.Exists(path));
        }

        [Fact]
        public void SimulateOpenAndCreate_ReadAndWriteTheLockedFile()
        {
            var source = WriteFile("source.txt", (byte)'a', (byte)'b', (byte)'c');
            var target = WriteFile("target.txt", (byte)'x', (byte)'y', (byte)'z', (byte)'w');

            using (var locker = LockAll(source))
            using (var copy = LockAll(target))
            {
                // SeekOrigin.End starts at position 3, the file length, so 'd' is appended.
                using (var stream = locker.SimulateOpen(false, SeekOrigin.End))
                {
                    Assert.Equal(3, stream.Position);
                    stream.WriteByte((byte)'d');
                }
                // A new wrapper seeking from Current starts at 4, where the previous one stopped,
                // so the position carries over between wrappers.
                using (var stream = locker.SimulateOpen(true, SeekOrigin.Current))
                    Assert.Equal(4, stream.Position);

                // The target's four bytes "xyzw" become the source's "abcd".
                locker.CopyTo(copy);
                using (var stream = copy.SimulateOpen(true))
                    Assert.Equal("abcd", ReadAll(stream));

                // SimulateCreate empties the file, like FileMode.Create.
                using (var stream = copy.SimulateCreate())
                    Assert.Equal(0, stream.Length);
            }
        }

        [Fact]
        public void Wrappers_RefuseWritesOnReadOnlyAndUseAfterDispose()
        {
            var locker = LockAll(WriteFile("data.txt", 1));

            // true makes the wrapper read-only, and writes and SetLength throw
            // InvalidOperationException.
            var stream = locker.SimulateOpen(true);
            Assert.Throws<InvalidOperationException>(() => stream.WriteByte(2));
            Assert.Throws<InvalidOperationException>(() => stream.SetLength(0));
            stream.Dispose();
            Assert.Throws<ObjectDisposedException>(() => stream.ReadByte());

            locker.Dispose();
            // After the locker is disposed, its methods throw ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => locker.SimulateOpen(true));
            Assert.Throws<ObjectDisposedException>(() => locker.IsFileWritable(out _));
        }

        [Fact]
        public void SimulateOpen_RefusesASecondWrapperUntilTheFirstIsDisposed()
        {
            using (var locker = LockAll(WriteFile("data.txt", 1)))
            {
                var first = locker.SimulateOpen(true);
                // While the first wrapper is open, both a second SimulateOpen and SimulateCreate
                // are refused.
                Assert.Throws<InvalidOperationException>(() => locker.SimulateOpen(true));
                Assert.Throws<InvalidOperationException>(() => locker.SimulateCreate());

                first.Dispose();
                // Copying a locker onto itself is refused.
                Assert.Throws<InvalidOperationException>(() => locker.CopyTo(locker));
                using (var stream = locker.SimulateOpen(true))
                    Assert.Equal(1, stream.Length);
                locker.SimulateCreate().Dispose();
            }
        }

        [Fact]
        public void Checks_GiveTheirEmptyFileResults()
        {
            using (var empty = FileLocker.Lock(WriteFile("empty.txt"), FileMode.Open, false, false, false, false))
            {
                // For an empty file, IsFileReadable returns the emptyFileReturnValue passed in,
                // and HasNonZeroByte reports true.
                Assert.False(empty.IsFileReadable(out _, emptyFileReturnValue: false));
                Assert.True(empty.HasNonZeroByte(out _));
            }
        }

        [Fact]
        public void OsErrorMessage_NamesTheFileRatherThanItsPath()
        {
            var missing = Path.Combine(dir, "missing.txt");

            var error = Assert.Throws<FileLocker.UserFacingIOException>(() => LockAll(missing));

            // FilePath keeps the full path, while the OS message names only the file, without its
            // folder.
            Assert.Equal(missing, error.FilePath);
            Assert.Contains("missing.txt", error.OsErrorMessage);
            Assert.DoesNotContain(dir, error.OsErrorMessage);
        }

        [Fact]
        public void IsSamePath_ComparesFullPaths()
        {
            // A relative path is resolved against the current directory before comparing.
            Assert.True(FileLocker.IsSamePath("file.txt", Path.Combine(Directory.GetCurrentDirectory(), "file.txt")));
            // null and "" count as the same path, but neither matches a real name.
            Assert.True(FileLocker.IsSamePath(null, ""));
            Assert.False(FileLocker.IsSamePath(null, "file.txt"));
            Assert.False(FileLocker.IsSamePath("file.txt", ""));
            Assert.False(FileLocker.IsSamePath("file.txt", "other.txt"));
        }
    }
}
