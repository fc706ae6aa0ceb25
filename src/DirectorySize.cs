/*
 * Keeps a directory under a size limit by deleting its oldest files, and also reports directory
 * sizes and free drive space. EnforceQuota lists the files once and sorts them by name or by
 * last-write time through OrderByAge. It then removes the head of that list one file at a time
 * through TryDelete until the running total fits. Files that fail to delete stay counted, so the
 * loop still ends. GetDirSizeBytes and GetFreeSpaceBytes are separate read-only helpers.
 */
using System;
using System.IO;
using System.Linq;

namespace Zennorio.Utils
{
    /// <summary>
    /// see also: https://stackoverflow.com/questions/3319275/get-size-of-a-directory
    /// </summary>
    public static class DirectorySize
    {
        /// <summary>
        /// Selects the sort key that OrderByAge uses to decide which files count as oldest.
        /// </summary>
        public enum FileAgeSource
        {
            FileName,
            LastWriteTime,
        }


        /// <summary>
        /// Deletes the oldest files in a directory until the directory size no longer exceeds a user-defined limit (in MB).
        /// </summary>
        /// <param name="directoryPath">The path of the directory</param>
        /// <param name="maxSizeMB">The maximum size of the directory in megabytes (MB)</param>
        /// <param name="recursive">Include subdirectories</param>
        /// <param name="fileAgeSource">If set as FileName, files will be ordered by the file name, otherwise LastWriteTime will be used</param>
        public static void EnforceQuota(string directoryPath, int maxSizeMB = 512, bool recursive = false, FileAgeSource fileAgeSource = FileAgeSource.FileName)
        {
            // Rejects integers cast to FileAgeSource that are out of range, which would otherwise
            // fall through to the LastWriteTime branch in OrderByAge.
            if (!Enum.IsDefined(typeof(FileAgeSource), fileAgeSource))
            {
                throw new ArgumentException($"Invalid {nameof(FileAgeSource)} value: {fileAgeSource}!");
            }

            // A missing directory is treated as already within quota, not as an error.
            if (!Directory.Exists(directoryPath))
            {
                return;
            }

            var directoryInfo = new DirectoryInfo(directoryPath);
            // The file list is taken once and sorted so the oldest file sits at index 0; files
            // created while the loop runs are not seen.
            var files = OrderByAge(directoryInfo.GetFiles("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly), fileAgeSource).ToList();

            long undeletableBytes = 0;

            // The total is the size of the files still queued plus the size of files that could
            // not be deleted; deleted files drop out because they were removed from the list.
            long GetTotalSizeInBytes()
            {
                return files.Select(fileInfo => fileInfo.Length).Sum() + undeletableBytes;
            }

            if ((files?.Count ?? 0) == 0)
            {
                return;
            }

            // The cast to long comes before the multiplication so large limits don't overflow int;
            // the default of 512 gives 536,870,912 bytes.
            var maxSizeBytes = (long) maxSizeMB * 1024 * 1024;

            // Stops when the total fits or when every file has been tried; if all deletions fail,
            // the total never drops but the list empties, so the loop still ends.
            while (GetTotalSizeInBytes() > maxSizeBytes && files.Count > 0)
            {
                var fileInfo = files[0];
                files.RemoveAt(0);

                if (!TryDelete(fileInfo))
                {
                    // A file that stays on disk still takes space, so its size moves from the list
                    // sum into undeletableBytes and the total stays the same.
                    undeletableBytes += fileInfo.Length;
                }
            }
        }


        private static IOrderedEnumerable<FileInfo> OrderByAge(FileInfo[] files, FileAgeSource fileAgeSource)
        {
            switch (fileAgeSource)
            {
                case FileAgeSource.FileName:
                    // Ordinal comparison that ignores case, so names starting with a sortable
                    // timestamp come oldest first, and 'log_2' sorts before 'LOG_3'.
                    return files.OrderBy(fileInfo => fileInfo.Name, StringComparer.OrdinalIgnoreCase);

                default:
                    // UTC keeps daylight-saving shifts from reordering files.
                    return files.OrderBy(fileInfo => fileInfo.LastWriteTimeUtc);
            }
        }


        private static bool TryDelete(FileInfo fileInfo)
        {
            try
            {
                // A failure such as a locked or read-only file is caught and logged instead of
                // thrown, so EnforceQuota moves on to the next file.
                fileInfo.Delete();
                return true;
            }
            catch (Exception exception)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to delete file!", exception);
                return false;
            }
        }


        public static long GetFreeSpaceBytes(string fileOrDirPath)
        {
            if (string.IsNullOrEmpty(fileOrDirPath))
            {
                throw new ArgumentException($"Invalid path!");
            }

            // Resolving to a full path first lets a relative input find its drive root;
            // GetPathRoot then gives C:\ for C:\data\x.
            var path = Path.GetFullPath(fileOrDirPath);
            var driveLetter = Path.GetPathRoot(path);

            var drive = new DriveInfo(driveLetter);

            // A drive that exists but is not ready is reported as an exception, not as 0 free
            // bytes.
            if (!drive.IsReady)
            {
                throw new Exception($"Drive not found: '{driveLetter}'!");
            }

            return drive.AvailableFreeSpace;
        }


        public static long GetDirSizeBytes(string dirPath)
        {
            if (!Directory.Exists(dirPath))
            {
                return 0;
            }

            var directoryInfo = new DirectoryInfo(dirPath);
            // Counts files in all subdirectories, unlike EnforceQuota, which defaults to the top
            // level only.
            var fileInfos = directoryInfo.GetFiles("*", SearchOption.AllDirectories);

            if (fileInfos == null || fileInfos.Length == 0)
            {
                return 0;
            }

            return fileInfos.Select(fileInfo => fileInfo.Length).Sum();
        }
    }
}
