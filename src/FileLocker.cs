using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zennorio.Utils
{
	/// <summary>
	/// <para>Opens a file and locks it with the file-system, before providing any IO API.</para>
	/// <para>It provides better localization of failures, since it's designed to only
	/// generate internal exceptions whilst sending on outward exception that a library user
	/// can understand, since these are designed to indicate the file and the reason that the
	/// problem occured along as possible without wrapping OS errors. For many this may prove
	/// usefull, though for average user it shouldn't be too helpfull.</para>
	/// <para>Please be sure to Dispose of this class when done, to enable other applications
	/// to access the file. THIS CLASS IS NOT THREAD-SUPPORTING, additionally its results
	/// might not even be reliable on FAT drives (developed primarly for use on NTFS).</para>
	/// </summary>
	public class FileLocker: IDisposable
	{
		/// <summary>Open the file with write and read flags.</summary>
		private const FileAccess DefaultFileAccess = FileAccess.ReadWrite;
		/// <summary>Block all access to the file except read, when delete/write is needed</summary>
		private const FileShare DefaultFileShare = FileShare.Read;

		/// <summary>The file stream to the locket file.</summary>
		private readonly FileStream fileStream;
		/// <summary>Full OS path to file.</summary>
		private readonly string filePath;
		/// <summary>Determines if there's an EchoStream-wrapper with
		/// writable behaviour open, or not.</summary>
		private bool isWrapperLive = false;
		/// <summary>If Dispose was called. We don't throw exceptions
		/// if None-able members members are accessed post-dispose.</summary>
		private bool isDisposed = false;

		/// <summary>Get if the given exception should be re-thrown as-is,
		/// instead of getting wrapped inside a descriptive one.</summary>
		/// <param name="ex">Exception to evaluate re-throw-as-is status on.</param>
		/// <returns>True if the given exception supposedly already provides enough
		/// info to locate the source of the problem for a library-user, otherwise false.</returns>
		private static bool ShouldRethrowAsIs(Exception ex)
		{
			if (ex is ArgumentException) return true;
			if (ex is ObjectDisposedException) return true;
			if (ex is OperationCanceledException) return true;
			if (ex is InvalidOperationException) return true;
			if (ex is NotSupportedException) return true;
			if (ex is EndOfStreamException) return true;

			return false; // We DO NOT use throw/rethrow!
		}

		/// <summary>Initialize the locked file.</summary>
		/// <param name="streamToLock">File stream for the file to continously lock, must not be null.</param>
		/// <param name="fullPath">Full path to the file.</param>
		private FileLocker(FileStream streamToLock, string fullPath)
		{
			fileStream = streamToLock ?? throw new ArgumentNullException(nameof(streamToLock));
			filePath = fullPath;
		}

		/// <summary>Locks a file, and provides various API for file access on the locked file,
		/// which by these services are guaranteed to conform with the original expectation.</summary>
		/// <param name="filePath">File path to locker file, can be with OS Long Path
		/// prefix or not, and with absolute or regular traversed path.</param>
		/// <param name="mode">The original expectation of mode for the file access,
		/// when the returned FileLocker will be available.</param>
		/// <param name="ensureNotEmpty">True: Fail if the file is empty unless file-mode is
		/// truncate (not-available even if passed as true), false: No file emptyness guarantee.</param>
		/// <param name="ensureReadable">True: Fail if the file is not able to support reading,
		/// false: No file readability guarantee.</param>
		/// <param name="ensureWritable">True: Fail if the file is not able to support writing,
		/// false: No file writability guarantee.</param>
		/// <param name="fileShare">The access other applications keep to the file while it
		/// is locked. By default read access is preserved, which only restricts writing
		/// from other applications until the lock is released.</param>
		/// <param name="ensureHasNonZeroByte">True: Fail if the file is not empty and doesn't
		/// contain atlests a single non-zero byte at some offset, and false: No file non-zero
		/// content guarantee.</param>
		/// <returns>FileLocker instance which wraps the locked file-stream for
		/// the the locked file.</returns>
		/// <exception cref="UserFacingIOException">Access failed, and possibly an
		/// exception from System.IO with available FilePath.</exception>
		/// <exception cref="ArgumentException">If an argumetn was erranous.</exception>
		public static FileLocker Lock(
			string filePath, FileMode mode, bool ensureNotEmpty, bool ensureReadable, bool ensureWritable,
			bool ensureHasNonZeroByte, FileShare fileShare = DefaultFileShare)
		{
			// Setup files for lock:
			FileStream lockFile;
			string fullPath;
			try {
				// Ensure absolute path:
				if (!Path.IsPathRooted(filePath)) filePath = Path.GetFullPath(filePath);

				// Ensure Windows OS Long Path prefix:
				fullPath = ZennorioUtils.ToLongPath(filePath);

				switch (mode) {
				case FileMode.Open:
				case FileMode.Truncate:
					// Find if to remove read-only, or not.
					if (File.Exists(fullPath)) {
						RemoveReadOnlyAttribute(fullPath);
					}
					break;
				case FileMode.CreateNew:
					EnsureDirectoryExists(fullPath);
					break;
				case FileMode.Create:
				case FileMode.OpenOrCreate:
				case FileMode.Append:
					// Find if to remove read-only, or not.
					if (File.Exists(fullPath)) {
						RemoveReadOnlyAttribute(fullPath);
					}
					else {
						EnsureDirectoryExists(fullPath);
					}
					break;
				default:
					throw new ArgumentException($"Unknown file mode: {mode}!");
				}

				// Open and lock the file, Append opens or creates it with read/write access at its end:
				lockFile = new FileStream(
					fullPath, mode == FileMode.Append ? FileMode.OpenOrCreate : mode, DefaultFileAccess, fileShare, 4096, FileOptions.WriteThrough);
				if (mode == FileMode.Append) lockFile.Seek(0, SeekOrigin.End);
			}
			catch (Exception ex) {
				if (ShouldRethrowAsIs(ex)) throw;
				throw new UserFacingIOException(ex, filePath);
			}

			// Figure out if all is acceptible, checks:
			FileLocker instance = null;
			UserFacingIOException failure;
			try {
				// Link the FileStream to FileLocker:
				instance = new FileLocker(lockFile, fullPath);

				// Check that it is acceptible, or fail:
				bool fileIsAcceptable = instance.CheckFileAccess(
					ensureNotEmpty && mode != FileMode.Truncate, ensureReadable, ensureWritable,
					ensureHasNonZeroByte, true, out failure);

				// Locker is OK, return it:
				if (fileIsAcceptable) return instance;

				// Locker to file may have file attribute restrictions for writability, disposing...
				instance.Dispose();
			}
			catch (Exception ex1) {
				try {
					// Should dispose AT LEAST the file stream, which was the one acquired!
					lockFile.Dispose();
					instance?.Dispose();
				}
				catch (Exception ex2) {
					throw new AggregateException(ex1, ex2);
				}
				throw;
			}
			throw failure ?? new Exception("File accessibility check failed!");
		}

		/// <summary>Ensures that the parent path of the given
		/// file path exists, by creating it recursively.</summary>
		/// <param name="filePath">File path to do guarantee for.</param>
		private static void EnsureDirectoryExists(string filePath)
		{
			// Get full file path string as build in, to strip away traversal:
			string file = Path.GetFullPath(filePath);
			// No need for ToLongPath() here, as it's done at caller;

			// Fetch parent directory path:
			string dir = Path.GetDirectoryName(file);

			// Recursively create ALL directories:
			Directory.CreateDirectory(dir);
		}

		/// <summary>Remove a given file path read-only attribute flag.</summary>
		/// <param name="filePath">Full file path to remove read-only flag on.</param>
		private static void RemoveReadOnlyAttribute(string filePath)
		{
			FileAttributes attributes = File.GetAttributes(filePath);
			if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
				File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
			}
		}

		/// <summary>Acquire access and wrapper for a provided file, locked if available,
		/// but returns null if any error happens for the provided parameters.</summary>
		/// <param name="filePath">File path to locker file, can be with OS Long Path
		/// prefix or not, and with absolute or regular traversed path.</param>
		/// <param name="mode">The original expectation of mode for the file access,
		/// when the returned FileLocker will be available.</param>
		/// <param name="ensureNotEmpty">True: Fail if the file is empty unless file-mode is
		/// truncate (not-available even if passed as true), false: No file emptyness guarantee.</param>
		/// <param name="ensureReadable">True: Fail if the file is not able to support reading,
		/// false: No file readability guarantee.</param>
		/// <param name="ensureWritable">True: Fail if the file is not able to support writing,
		/// false: No file writability guarantee.</param>
		/// <param name="fileShare">The access other applications keep to the file while it
		/// is locked. By default read access is preserved, which only restricts writing
		/// from other applications until the lock is released.</param>
		/// <param name="ensureHasNonZeroByte">True: Fail if the file is not empty and doesn't
		/// contain atlests a single non-zero byte at some offset, and false: No file non-zero
		/// content guarantee.</param>
		/// <returns>FileLocker instance which wraps the locked file-stream for
		/// the the locked file, or null if any error occurred.</returns>
		public static FileLocker TryLock(
			string filePath, FileMode mode, bool ensureNotEmpty, bool ensureReadable, bool ensureWritable,
			bool ensureHasNonZeroByte, FileShare fileShare = DefaultFileShare)
		{
			try {
				return Lock(
					filePath, mode, ensureNotEmpty, ensureReadable, ensureWritable, ensureHasNonZeroByte, fileShare);
			}
			catch {
				// Returns "null" instead of exceptions...
			}
			return null;
		}

		/// <summary>Acquire locked, and wrapped, access to a new temporary file of this app,
		/// or throws an exception if that fails.</summary>
		/// <param name="ensureWritable">If the provided temporary file will be locked so,
		/// that it can be written to in the file-system, true or false per respective behaviour.</param>
		/// <returns>FileLocker object that wraps the temporary file and provides
		/// file management access to it.</returns>
		public static FileLocker LockTemporaryFile(bool ensureWritable)
		{
			// Create a random tem file name in the system temp path:
			string tmpDir = Path.GetTempPath();
			string tmpFile = Guid.NewGuid().ToString("N") + ".tmp";
			// OS long-path is acquired within Lock(...), no need for ToLongPath()...

			// Acquire the wrapped file, which is empty since it's a new temporary file,
			// meaning it will be locked against writes from others until we are done
			// with the file. Prevents hijacking...
			FileLocker temp = Lock(
				Path.Combine(tmpDir, tmpFile), FileMode.CreateNew, false, false, ensureWritable, false);

			return temp;
		}

		/// <summary>Opens an existing file for reading, while still allowing other
		/// holders of the file (such as a FileLocker) to read and write it.</summary>
		/// <param name="filePath">Full file path to open.</param>
		/// <returns>FileStream opened for read only access.</returns>
		/// <exception cref="UserFacingIOException">Operation failed, wrapper exception for it.</exception>
		public static FileStream OpenLockedFileForReading(string filePath)
		{
			// Open the file read-only, sharing read/write access with the locker that holds it.
			try {
				return new FileStream(
					filePath, OpeningLockedFileForReading.FileMode, OpeningLockedFileForReading.FileAccess,
					OpeningLockedFileForReading.FileShare);
			}
			catch (Exception ex) {
				if (ShouldRethrowAsIs(ex)) throw;
				throw new UserFacingIOException(ex, filePath);
			}
		}

		/// <summary>Safely release the file lock, so that the file can be accessed from
		/// other applications. This will also invalidate ALL wrapper objects for this
		/// FileLocker at any file operation API, none-able members are not affected.
		/// Calling method multiple times is safe.</summary>
		/// <exception cref="UserFacingIOException">Operation failed, wrapper exception for it.</exception>
		public void Dispose()
		{
			// Multiple Dispose(): Not the end of the world...
			if (isDisposed) return;

			// Release the file lock:
			try {
				fileStream.Dispose();
			}
			catch(Exception ex) {
				if (ShouldRethrowAsIs(ex)) throw;
				throw new UserFacingIOException(ex, filePath);
			}

			isDisposed = true;
		}

		/// <summary>Safely release the file lock, so that the file can be accessed from
		/// other applications. This will also invalidate ALL wrapper objects for this
		/// FileLocker at any file operation API, none-able members are not affected.
		/// Exceptions are re-thrown as-is, but the object is always marked disposed.
		/// Attempting to call method multiple times is safe, since it will just return...</summary>
		private void Dispose_RethrowAll_AlwaysMarkDisposed()
		{
			// Multiple Dispose(): Not the end of the world...
			if (isDisposed) return;

			// Release the file lock:
			try { fileStream.Dispose(); }
			finally {
				// Regardless of what this tells, dispose is not successful,
				// so the object is a dead goner at all course of events...
				isDisposed = true;
			}
		}

		/// <summary>Safely release the file lock, so that the file can be accessed from
		/// other applications. This will also invalidate ALL wrapper objects for this
		/// FileLocker at any file operation API, none-able members are not affected.
		/// Calling method multiple times is safe.</summary>
		/// <param name="throwException">If true then "exit-user-narrowed" wrapper exceptions are
		/// thrown, otherwise they are silently ignored. Thrown exception type will be either
		/// FileLocker.UserFacingIOException or ObjectDisposedException if not already disposed.</param>
		public void Dispose(bool throwException)
		{
			try {
				Dispose();
			}
			catch {
				if (throwException) throw;
			}
		}

		/// <summary>Throw an ObjectDisposedException exception if this object is disposed.</summary>
		/// <exception cref="ObjectDisposedException">Exception if disposed.</exception>
		private void ThrowIfDisposed()
		{
			if (isDisposed) throw new ObjectDisposedException(null);
		}

		/// <summary>Create a locked file stream for the underlying file stream of this class.</summary>
		/// <param name="readOnly">Mark stream as read-only, which makes write operations
		/// fail on the created wrapper.</param>
		/// <returns>EchoStream that wraps a FileStream, which is locked for it's lifetime.</returns>
		private EchoStream CreateWrapper(bool readOnly)
		{
			// We can't have multiple different access objects active
			// at the same time, to the file (shared by this FileLocker instance).
			if (isWrapperLive)
				throw new InvalidOperationException("The underlying stream is already open in a wrapper! Dispose that wrapper first, before creating a new one!");

			// Return requested wrapper, which stays live until it is disposed:
			isWrapperLive = true;
			return new EchoStream(fileStream, readOnly, this);
		}

		/// <summary>Callback for a FileStream wrapper, to indicate that the wrapper is being
		/// disposed. We don't keep any references to the given wrapper stream, so it will
		/// get garbage collected.
		/// 
		/// Also this will flush the underlying stream if it's a writable wrapper.</summary>
		/// <param name="wrapper">Wrapper being destroyed.</param>
		private void OnWrapperDisposed(EchoStream wrapper)
		{
			// This shouldn't be triggered by dispose via cross-wrapper, but hey...
			// Because this class is responsible for the underlying stream and wrapper...
			if (isDisposed) { return; }

			// Flush writes for writable wrappers that was live here, prevent cache hang:
			if (!wrapper.IsReadOnly) fileStream.Flush(flushToDisk: true);

			// Okey, we are hanging none-zero reference anymore...
			// This is where we are NOT throwing an exception, which
			// hints to the library user where it's coming from...
			isWrapperLive = false;
		}

		/// <summary>Do simulate-open on stream, according to the given read-only flag. It's up to the
		/// caller to write data if the requested mode demands that. Does not check properties.
		/// 
		/// A dlgt is called after succesful acess acquisition, which CAN fail internally.
		/// 
		/// Note: The open-read/write file lock is preserved during the restore of original file stream
		/// position, 100% file lock is guaranteed unless it's already disposed (exceptions are then thrown).</summary>
		/// <param name="readOnly">If the underlying file should be simulated as opened read-only.</param>
		/// <param name="startPos">Optionally the starting position in the file to assume
		/// for the method call. The original position is preserved regardless.</param>
		/// <param name="dlgt">Operation to use the stream as provided. Returns true/false, or null
		/// when no result applies.</param>
		/// <param name="exceptions">IO operation inner failures with Restoration, might have succeeded
		/// some external operation and possibly still not failed the re-lock...</param>
		/// <param name="exceptionsCaught">If there's any active exceptions. Just pass out data
		/// to this function, even though it's redundant, regardless of exception in tied out data.</param>
		/// <param name="dlgtResult">Result of the dlg OR all values are NULL if a logic failure happened.</param>
		/// <param name="isEmpty">True/false indication of generated results,
		/// OR None if a logic failure happened BEFORE it could be determined.</param>
		private void TrySimulateOpenCloseAndRestorePosition(
			bool readOnly, SeekOrigin startPos, Func<Stream, bool?> dlgt,
			out Exception[] exceptions, out bool exceptionsCaught, out bool? isEmpty, out bool? dlgtResult)
		{
			bool? empty = null;
			bool? success = null;
			long? originalPos = null;
			List<Exception> capturedExceptions = new List<Exception>();

			try {
				originalPos = fileStream.Position;
				empty = (fileStream.Length == 0);

				// Simulate the open (and close on dispose):
				using (Stream wrapper = SimulateOpen(readOnly, startPos)) {

					// Do the job, if any:
					try { success = dlgt(wrapper); }
					catch (Exception ex) { capturedExceptions.Add(ex); }

					// Restore the original stream position of the underlying file stream:
					wrapper.Position = originalPos.Value;
				}

				// Just to clarify upcoming finally-branch:
				return;
			}
			catch (Exception ex) { capturedExceptions.Add(ex); }
			finally {
				exceptions = capturedExceptions.ToArray();
				exceptionsCaught = (capturedExceptions.Count > 0);
				isEmpty = empty;
				dlgtResult = success;
			}
		}

		/// <summary>Check that the locked file conforms with the the given requirements, and optionally
		/// dispose of this instance if this is NOT the case. Sets exception for any failed one,
		/// in ALL modes of operation, even those that return true no matter what.</summary>
		/// <param name="ensureNotEmpty">True: Fail if the file is empty unless file-mode is
		/// truncate (not-available even if passed as true), false: No file emptyness guarantee.</param>
		/// <param name="ensureReadable">True: Fail if the file is not able to support reading,
		/// false: No file readability guarantee.</param>
		/// <param name="ensureWritable">True: Fail if the file is not able to support writing,
		/// false: No file writability guarantee.</param>
		/// <param name="ensureHasNonZeroByte">True: Fail if the file is not empty and doesn't
		/// contain atlests a single non-zero byte at some offset, and false: No file non-zero
		/// content guarantee.</param>
		/// <param name="disposeIfAnyTestFailed">True: Dispose of this instance if a test fails,
		/// otherwise simply don't dispose of it.</param>
		/// <param name="exception">Exception generated within this instance, null otherwise.
		/// This value is set regardless of disposal status, in ANY case if the test fails,
		/// i.e. for all modes and values of disposeIfAnyTestFailed.</param>
		/// <returns>True if the file conforms with all the given constraints for post-lock
		/// success evaluation, otherwise false and exception will have additional data.</returns>
		private bool CheckFileAccess(
			bool ensureNotEmpty, bool ensureReadable, bool ensureWritable,
			bool ensureHasNonZeroByte, bool disposeIfAnyTestFailed, out UserFacingIOException exception)
		{
			exception = null;

			// Check for non zero-size if it's requested for:
			bool passed = !ensureNotEmpty || IsNotEmpty(out exception);

			// Check readability if that's required:
			passed = passed && (!ensureReadable || IsFileReadable(out exception));

			// Check writability if that's required:
			passed = passed && (!ensureWritable || IsFileWritable(out exception));

			// Check content-availability of a non-zero byte if that's required:
			passed = passed && (!ensureHasNonZeroByte || HasNonZeroByte(out exception));

			// Check done, all succeeded:
			if (passed) return true;

			// Dispose as a part of failure, and provide exception:
			if (disposeIfAnyTestFailed) {
				try {
					// RE-DISPOSE behaviour is OK here, we know we HAVE an exception...
					Dispose_RethrowAll_AlwaysMarkDisposed();
				}
				catch (Exception ex) {
					// We are closed, but the dispose exception is a weird one, use as existing...
					IEnumerable<Exception> failures = exception?.GetAllInnerExceptions() ?? Array.Empty<Exception>();
					string origFilePath = exception?.FilePath ?? this.filePath;
					exception = UserFacingIOException.FirstExceptionIsOsError(
						failures.Concat(new Exception[] { ex }).ToArray(), origFilePath);
				}
			}
			return false;
		}


		/// <summary>Full system OS path to the locked file,
		/// which IS in proper Long Path-form.</summary>
		public string FullPath {
			get {
				ThrowIfDisposed();
				return filePath;
			}
		}

		/// <summary>Create an IO stream that is orignally in correct state per the given parameters.
		/// Stream is locked from being modified in any abnormal way as long as this FileLocker
		/// is still alive, which also provides much better control than raw FileStream API.</summary>
		/// <param name="readOnly">Gives a stream where write operations will fail,
		/// which is useful security-wise to prevent future file changes and logic bugs.</param>
		/// <param name="startPos">Start position of the stream, as default the file beginning,
		/// "End" for the end of the file, and "Current" to keep the last position.</param>
		/// <returns>ECHO-wrapped stream for the underlyin locked FileStream.</returns>
		/// <exception cref="ObjectDisposedException">If the object has been disposed.</exception>
		/// <exception cref="UserFacingIOException">If a stream can't be created per specification,
		/// due to another stream is/are using the file behind this locker in some incompatible manner,
		/// that means that another (or this library in wrong use) is/are compromising the file.</exception>
		/// <exception cref="InvalidOperationException">Attempted to create more than one wrapper at once,
		/// which is invalid since we can't give sane control of write rights otherwise.</exception>
		public Stream SimulateOpen(bool readOnly, SeekOrigin startPos = SeekOrigin.Begin)
		{
			ThrowIfDisposed();
			EchoStream result = CreateWrapper(readOnly);

			// Reset the stream read/write pointer to the given start-position:
			switch (startPos) {
			case SeekOrigin.Begin: result.Position = 0; break;
			case SeekOrigin.End: result.Position = result.Length; break;
			case SeekOrigin.Current: break;
			default:
				throw new ArgumentException($"Unknown start position! ({startPos})");
			}

			// Return requested wrapper:
			return result;
		}

		/// <summary>Class provider for the OpenLockedFileForReading() method, as statics and contants.</summary>
		private static class OpeningLockedFileForReading
		{
			/// <summary>The read mode file stream flags for OpenLockedFileForReading().</summary>
			internal static readonly FileMode FileMode = FileMode.Open;
			/// <summary>The read mode file stream flags for OpenLockedFileForReading().</summary>
			internal static readonly FileAccess FileAccess = FileAccess.Read;
			/// <summary>The read mode file stream flags for OpenLockedFileForReading().</summary>
			internal static readonly FileShare FileShare = FileShare.ReadWrite;
		}

		/// <summary>Create an IO read/write stream for the underlying locked FileStream.</summary>
		/// <returns>Read/write ECHO-wrapped stream for the underlyin locked FileStream.</returns>
		/// <exception cref="ObjectDisposedException">If the object has been disposed.</exception>
		/// <exception cref="UserFacingIOException">If a stream can't be created per specification,
		/// due to another stream is/are using the file behind this locker in some incompatible manner,
		/// that means that another (or this library in wrong use) is/are compromising the file.</exception>
		/// <exception cref="InvalidOperationException">Attempted to create more than one wrapper at once,
		/// which is invalid since we can't give sane control of write rights otherwise.</exception>
		public Stream SimulateCreate()
		{
			Stream result = SimulateOpen(false, SeekOrigin.Begin);
			result.SetLength(0);
			return result;
		}

		/// <summary>Safely release the file lock followed immediatly with an attempt to delete the
		/// file from the file-system. This will also invalidate ALL wrapper objects for this
		/// FileLocker at any file operation API, none-able members are not affected.</summary>
		/// <param name="throwExceptions">If true then "exit-user-narrowed" wrapper exceptions are
		/// thrown, otherwise they are silently ignored. Thrown exception type will be either
		/// FileLocker.UserFacingIOException or ObjectDisposedException if not already disposed.</param>
		public void DeleteAndDispose(bool throwExceptions)
		{
			// Acquire file path, unless it's already disposed, don't throw exception...
			string disposedFilePath;
			try { disposedFilePath = this.FullPath; }
			catch (Exception ex) {
				// Already disposed? Large error? UI or Cli logic error? Exit silently...
				if (!throwExceptions) return;
				if (ShouldRethrowAsIs(ex)) throw;
				throw new UserFacingIOException(ex, filePath);
			}

			// Dispose of the locker, but don't re-throw exceptions...
			try { Dispose(); }
			catch (Exception ex) {
				// Just go ahead and delete the file, don't mind locker failure...
				try { File.Delete(disposedFilePath); }
				catch { // Don't mind those exceptions...
				}

				// Locker is disposed now, but wasn't OK to begin with? Exit silently...
				if (!throwExceptions) return;
				if (ShouldRethrowAsIs(ex)) throw;
				throw new UserFacingIOException(ex, filePath);
			}

			// Delete the disposed file:
			try { File.Delete(disposedFilePath); }
			catch (Exception ex) {
				if (!throwExceptions) return;
				if (ShouldRethrowAsIs(ex)) throw;
				throw new UserFacingIOException(ex, filePath);
			}
		}

		/// <summary>Copy the data of the wrapped locked file to a locked destination file.
		/// If the destination already has content, then that content will be erased and replaced
		/// by this, since we place this instance's file stream at position 0 blindly..</summary>
		/// <param name="dstFile">FileLocker for the file to write to.</param>
		/// <exception cref="ObjectDisposedException">If the object has been disposed.</exception>
		/// <exception cref="UserFacingIOException">If a stream can't be created per specification,
		/// due to another stream is/are using the file behind this locker in some incompatible manner,
		/// that means that another (or this library in wrong use) is/are compromising the file.</exception>
		/// <exception cref="InvalidOperationException">Attempted to create more than one wrapper at once,
		/// which is invalid since we can't give sane control of write rights otherwise.</exception>
		public void CopyTo(FileLocker dstFile)
		{
			if (dstFile == null) {
				throw new ArgumentNullException(nameof(dstFile));
			}
			using (Stream src = SimulateOpen(true, SeekOrigin.Begin))
			using (Stream dst = dstFile.SimulateCreate()) {
				src.CopyTo(dst);
			}
		}

		/// <summary>Returns the full path to the locked file,
		/// as an OS Long Path-compliant string.</summary>
		public override string ToString()
		{
			return FullPath;
		}

		/// <summary>Test if the locked file is in a none-empty state.</summary>
		/// <param name="exception">Exception describing why the file failed the test, either
		/// because it is empty or because determining this failed, null if not empty.</param>
		/// <returns>True if the file is not empty, otherwise false, also when an
		/// exception/failure occurred determining this.</returns>
		public bool IsNotEmpty(out UserFacingIOException exception)
		{
			exception = null;
			try {
				using (Stream stream = SimulateOpen(true, SeekOrigin.Current)) {
					// True if file size is larger than 0:
					if (stream.Length > 0) return true;
				}
			}
			catch (Exception ex) {
				exception = new UserFacingIOException(
					"Failed to determine if locked file is not-empty!",
					ex, filePath);
				return false;
			}
			exception = new UserFacingIOException(
				"Locked file is empty!", new EmptyFileException(), filePath);
			return false; // Zero file size is false, if no exception...
		}

		/// <summary>Test if the locked file is in a empty/1st-byte readable state.</summary>
		/// <param name="exceptions">IO operation inner failures with Restoration, might have succeeded
		/// some external operation and possibly still not failed the re-lock...</param>
		/// <param name="exceptionsCaught">If there's any active exceptions. Just pass out data
		/// to this function, even though it's redundant, regardless of exception in tied out data.</param>
		/// <param name="isEmpty">True/false indication of generated results,
		/// OR None if a logic failure happened BEFORE it could be determined.</param>
		/// <param name="isReadable">True/false indication of generated results,
		/// OR None if a logic failure happened BEFORE it could be determined.</param>
		private void CheckFileReadableOrEmpty(
			out Exception[] exceptions, out bool exceptionsCaught, out bool? isEmpty, out bool? isReadable)
		{
			// Both checks involve reading one byte, so create the shared test inline:
			TrySimulateOpenCloseAndRestorePosition(true, /*Keep pos*/SeekOrigin.Current, (stream) => {
				if (stream.Length == 0) return null; // Test result for empty

				long position = stream.Position; // Past EOF is read as EOF in READ at same pos...
				if (position >= stream.Length) {
					// Move the read-location to an earlier read-able pos. Guarantee change
					// so we don't skip a 1 byte file check (which is premature EOF therefore fails).
					stream.Position = position = stream.Length - 1;
				}
				if (stream.ReadByte() == -1) return false;

				// OS level Position CAN'T BE CHECKED, we don't have access... Have to trust the read-err.

				return true; // Test result for able to be read (last byte is readable)...
			}, out exceptions, out exceptionsCaught, out isEmpty, out isReadable);
		}

		/// <summary>Test if the locked file is in a empty/1st-byte readable state.</summary>
		/// <param name="combinedException">Success returns null, this indicated
		/// an error and it's value is then an exception combining all exceptions that
		/// the algorithm found trying out file-IO (even restore, even though it was success...).</param>
		/// <param name="emptyFileReturnValue">Return value when file is empty
		/// and no exceptions. We typically then return "true" as success.</param>
		/// <returns>Result of state-query, iff combinedException is null.</returns>
		public bool IsFileReadable(out UserFacingIOException combinedException, bool emptyFileReturnValue = true)
		{
			combinedException = null;

			// Can only test at runtime:
			ThrowIfDisposed();

			// Test readability for a single first byte unless it's an empty file...
			CheckFileReadableOrEmpty(out Exception[] failures, out var exceptionsCaught, out var isEmpty, out var isReadable);

			// Examine if IO failure conditions are active, unless it's an empty file...
			if (exceptionsCaught) {
				combinedException = UserFacingIOException.FirstExceptionIsOsError(
					"Read test failed on locked file!", failures, filePath);
				return false;
			}

			// Empty file, even though it may not allow read/write access, this is fine...
			if (isEmpty == true) return emptyFileReturnValue;

			// Results for "readable" is validated in the method, sanity check:
			return isReadable ?? throw new Exception(
				"Failed to determine readability even though no IO error occurred!");
		}

		/// <summary>Test if the locked file is in a write-able state at its end,
		/// where an empty or non-empty file with its end writable passes test.
		/// 
		/// NOTE: The read-file locking flag is preserved during a test, remains so even
		/// after we restore to the last physical access stream position.</summary>
		/// <param name="exceptions">IO operation inner failures with Restoration, might have succeeded
		/// some external operation and possibly still not failed the re-lock...</param>
		/// <param name="exceptionsCaught">If there's any active exceptions. Just pass out data
		/// to this function, even though it's redundant, regardless of exception in tied out data.</param>
		/// <param name="isWritable">True/false indication of generated results,
		/// OR None if a logic failure happened BEFORE it could be determined.</param>
		private void CheckFileWritable(out Exception[] exceptions, out bool exceptionsCaught, out bool? isWritable)
		{
			// EOF is writable, if IO is OK. Test by writing a zero byte at the EOF,
			// subsequently removing it again with SetLength()...
			TrySimulateOpenCloseAndRestorePosition(false, SeekOrigin.End, (stream) => {
				stream.WriteByte(0);
				stream.SetLength(stream.Length - 1);

				// OS level Position & libs CAN'T BE CHECKED. Have to trust the read-err.

				return true; // Test result for succeeded write...
			}, out exceptions, out exceptionsCaught, out _, out isWritable);
		}

		/// <summary>Test if the locked file is in a write-able state at its end,
		/// where an empty or non-empty file with its end writable passes test.
		/// 
		/// NOTE: The read-file locking flag is preserved during a test, remains so even
		/// after we restore to the last physical access stream position.</summary>
		/// <param name="combinedException">Success returns null, this indicated
		/// an error and it's value is then an exception combining all exceptions that
		/// the algorithm found trying out file-IO (even restore, even though it was success...).</param>
		/// <returns>Result of state-query, iff combinedException is null.</returns>
		public bool IsFileWritable(out UserFacingIOException combinedException)
		{
			combinedException = null;

			// Can only test at runtime:
			ThrowIfDisposed();

			// Test writability for a single byte at the end of the file...
			CheckFileWritable(out Exception[] failures, out var exceptionsCaught, out bool? isWritable);

			// Examine if IO failure conditions are active:
			if (exceptionsCaught) {
				combinedException = UserFacingIOException.FirstExceptionIsOsError(
					"Write test failed on locked file!", failures, filePath);
				return false;
			}

			// Results for "writable" is validated in the method, sanity check:
			return isWritable ?? throw new Exception(
				"Failed to determine writability even though no IO error occurred!");
		}

		/// <summary>Test if the locked file has a non-zero byte in its contents at this time,
		/// which supposedly means that it has interesting content rather than padding or empty.</summary>
		/// <param name="exceptions">IO operation inner failures with Restoration, might have succeeded
		/// some external operation and possibly still not failed the re-lock...</param>
		/// <param name="exceptionsCaught">If there's any active exceptions. Just pass out data
		/// to this function, even though it's redundant, regardless of exception in tied out data.</param>
		/// <param name="isEmpty">True/false indication of generated results,
		/// OR None if a logic failure happened BEFORE it could be determined.</param>
		/// <param name="hasNonZeroByte">True/false indication of generated results,
		/// OR None if a logic failure happened BEFORE it could be determined.</param>
		private void CheckHasNonZeroByte(out Exception[] exceptions, out bool exceptionsCaught, out bool? isEmpty, out bool? hasNonZeroByte)
		{
			TrySimulateOpenCloseAndRestorePosition(true, SeekOrigin.Begin, (stream) => {
				if (stream.Length == 0) return null; // Empty, null by definition
				while (true) {
					int value = stream.ReadByte();
					switch (value) {
					case -1: return false; // Exit, nothing was found for this file
					case  0: continue;     // Continue search for this file
					default: return true;  // We got something to show for this file
					}
				}
			}, out exceptions, out exceptionsCaught, out isEmpty, out hasNonZeroByte);
		}

		/// <summary>Test if the locked file has a non-zero byte in its contents at this time,
		/// which supposedly means that it has interesting content rather than padding or empty.</summary>
		/// <param name="combinedException">Success returns null, this indicated
		/// an error and it's value is then an exception combining all exceptions that
		/// the algorithm found trying out file-IO (even restore, even though it was success...).</param>
		/// <param name="emptyFileReturnValue">Return value when file is empty
		/// and no exceptions. We typically then return "true" as success.</param>
		/// <returns>Result of state-query, iff combinedException is null.</returns>
		public bool HasNonZeroByte(out UserFacingIOException combinedException, bool emptyFileReturnValue = true)
		{
			combinedException = null;

			// Can only test at runtime:
			ThrowIfDisposed();

			// Test non-zero byte for this file with empty serialized as handled result...
			CheckHasNonZeroByte(out Exception[] failures, out var exceptionsCaught, out bool? isEmpty, out bool? hasNonZero);

			// Examine if IO failure conditions are active, unless it's an empty file...
			if (exceptionsCaught) {
				combinedException = UserFacingIOException.FirstExceptionIsOsError(
					"Search for non-zero byte failed for locked file!", failures, filePath);
				return false;
			}

			// Empty file, even though it may not allow read/write access, this is fine...
			if (isEmpty == true) return emptyFileReturnValue;

			// If we have a result to serialize, provide it, with a extra serialized error for UIs:
			if (hasNonZero is bool hasNonZeroFlag) {
				if (!hasNonZeroFlag)
					combinedException = new UserFacingIOException(
						"Locked file contains only zero-bytes!", new FileContainsOnlyZeroesException(), this.filePath);
				return hasNonZeroFlag;
			}

			// Empty-test and I-O-Failure checks failed. We shouldn't arrive here!
			throw new Exception("Failed to determine non-zero byte content even though no IO error occurred!");
		}

		/// <summary>Determins if two paths are for the same file-system location,
		/// and is hence equal. Use this to avoid thinking two files are different only
		/// because their string path representation is not the same.</summary>
		/// <param name="path1">First location to determine equality for.</param>
		/// <param name="path2">Second location to determine equality for.</param>
		/// <returns>True if both points at the same location on the file-system,
		/// False otherwise for whatever reason.</returns>
		public static bool IsSamePath(string path1, string path2)
		{
			// Both or either is empty or null being equal to each other, but not a relative root...
			if (string.IsNullOrEmpty(path1)) return string.IsNullOrEmpty(path2);
			if (string.IsNullOrEmpty(path2)) return false;

			// Fully qualify the two in a case insensitive, and path procedural, manner:
			string fullpath1 = Path.GetFullPath(path1);
			string fullpath2 = Path.GetFullPath(path2);
			return string.Equals(fullpath1, fullpath2, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Determins if the given path is for the same file-system location as this object.
		/// Use this to avoid thinking two files are different only because their string path
		/// representation is not the same.</summary>
		/// <param name="path">Location to determine equality for.</param>
		/// <returns>True if both points at the same location on the file-system,
		/// False otherwise for whatever reason.</returns>
		public bool PathEquals(string path)
		{
			return IsSamePath(this.FullPath, path);
		}

		/// <summary>Determins if the given FileLocker is referring to the same file as this object.</summary>
		/// <param name="lockedFile">Locked file object to locate equality for.</param>
		/// <returns>True if the other FileLocker is referring to the same file-path, handles
		/// null gracefully too, otherwise false if not the same.</returns>
		public bool PathEquals(FileLocker lockedFile)
		{
			return IsSamePath(this.FullPath, lockedFile?.FullPath);
		}

		/// <summary>Provides a file-related IO Exception wrapper to use when an IO
		/// operation fails, which is intended to contain (often OS related) exception
		/// as inner-exception, with the FilePath provided for detailed locating.</summary>
		public class UserFacingIOException: IOException
		{
			/// <summary>Create a user-faving wrapper for an exception with none mapping constructor.
			/// Use this for operation where multiple exceptions may occur.</summary>
			/// <param name="message">Message for the outward exception thrown.</param>
			/// <param name="innerExceptions">One or more inner exceptions inter-changeably.
			/// If multiple exceptions are provided then FirstException is selected as OSError.</param>
			/// <param name="filePath">File path of the file that produced the original exception.</param>
			private UserFacingIOException(string message, Exception[] innerExceptions, string filePath)
				// Any value below is AT THE MORE MOST INNER-LVL...:
				: base(
					  message ?? $"Exception thrown from file API!",
					  ToInnerException(innerExceptions)
				) {
				this.FilePath = filePath;
			}

			/// <summary>Create a user-faving wrapper for an exception with none mapping constructor.
			/// Use this for operation where multiple exceptions may occur.</summary>
			/// <param name="message">Message for the outward exception thrown,
			/// for the inner-OSError which is 1st.</param>
			/// <param name="exceptions">Inner exceptions where 1st one is set as OSError.</param>
			/// <param name="filePath">File path of the file that produced the original exception.</param>
			public static UserFacingIOException FirstExceptionIsOsError(string message, Exception[] exceptions, string filePath)
			{
				return new UserFacingIOException(message, exceptions, filePath);
			}

			/// <summary>Create a user-faving wrapper for an exception with none mapping constructor.
			/// Use this for operation where multiple exceptions may occur.</summary>
			/// <param name="exceptions">Inner exceptions where 1st one is set as OSError.</param>
			/// <param name="filePath">File path of the file that produced the original exception.</param>
			public static UserFacingIOException FirstExceptionIsOsError(Exception[] exceptions, string filePath)
			{
				// Just use default exception, no custom msg at top-level...
				return FirstExceptionIsOsError(null, exceptions, filePath);
			}

			/// <summary>Create a user-faving wrapper for an exception. Use explicitly for
			/// operations which yield more than one exception, or only one OS exception.</summary>
			/// <param name="message">Message for the outward exception thrown.</param>
			/// <param name="osError">Exceptions from IO API before the dispose operation,
			/// which will relate to the root cause of the operation failure in this case.</param>
			/// <param name="filePath">File path of the file that produced the original exception.</param>
			/// <param name="otherExceptions">Other exceptions in addition to osError.</param>
			public UserFacingIOException(string message, Exception osError, string filePath, params Exception[] otherExceptions)
				// Any value below is AT THE MORE MOST INNER-LVL...:
				: base(
					message ?? $"Exception thrown from file API!",
					ToInnerException(osError, otherExceptions)
				) {
				this.FilePath = filePath;
			}

			/// <summary>Create a user-faving wrapper for an exception.</summary>
			/// <param name="osError">Exceptions from IO API before the dispose operation,
			/// which will relate to the root cause of the operation failure in this case.</param>
			/// <param name="filePath">File path of the file that produced the original exception.</param>
			public UserFacingIOException(Exception osError, string filePath) :
				this(null, osError, filePath, null) { }

			/// <summary>Combine the given exceptions into a single inner exception,
			/// as required by the base constructor.</summary>
			private static Exception ToInnerException(Exception[] exceptions)
			{
				Exception[] exceps;
				if (exceptions == null) exceps = null;
				else {
					var nonNull = exceptions.Where((ex) => ex != null);
					if (nonNull == null) exceps = null;
					else exceps = nonNull.ToArray();
				}
				if (exceps == null) exceps = Array.Empty<Exception>();

				if (exceps.Length == 1) return exceps[0];
				if (exceps.Length > 1) return new AggregateException(exceps);
				return null;
			}

			/// <summary>Combine the OS error and any other exceptions into a single inner exception,
			/// as required by the base constructor.</summary>
			private static Exception ToInnerException(Exception osError, params Exception[] otherExceptions)
			{
				if (otherExceptions == null || otherExceptions.Length == 0) return osError;
				var exceptions = new Exception[] { osError }.Concat(otherExceptions ?? Array.Empty<Exception>());
				return ToInnerException(exceptions.ToArray());
			}

			/// <summary>Original full path to the file that produced an exception.</summary>
			public string FilePath { get; }
			/// <summary>The cause of the file accessing exception.</summary>
			public Exception OSError {
				get {
					if (InnerException is AggregateException aggr)
						return aggr.InnerExceptions.FirstOrDefault() ?? aggr;
					return this.InnerException;
				}
			}
			/// <summary>Exception' OS Message, but with trimmed down file-path,
			/// so that problem localization becomes much easier.</summary>
			public string OsErrorMessage {
				get {
					string message = OSError?.Message ?? base.Message;
					try {
						if (string.IsNullOrEmpty(FilePath)) return message;

						// Short file path cases to do:
						// Case A: C:\Dir1\Dir2\file.txt (never creat, no System32 write right...)
						// Case B: \Dir1\Dir2\file.txt, near never create, no System32 write rights...
						// Case C: Long Path-prefix attempt that fails with weird invalid path (no file in it)...
						//         Weird one: System.IO reports no file in return!

						string origPath = Path.GetFullPath(FilePath);
						string orig = Path.GetFileName(origPath); // Minimum sane return message!
						string short1 = message.Replace(origPath, orig);
						string result = short1.Contains(orig) ? short1 : (orig + ": " + short1); // Full sane return message...

						return result;
					}
					catch (Exception ex) {
						ZennorioUtils.RaiseSilentErrorLog("Failed to ensure short file path in OS error message!", ex);
						return message; // Give full message with long path then, no preferable fall-back...
					}
				}
			}

			/// <summary>Retrieve all inner exceptions or only the single OSError base if there's only 1 exception.
			/// If no exceptions then returned array is non-null and of length 0. Used internally to combine.</summary>
			internal Exception[] GetAllInnerExceptions()
			{
				if (InnerException is AggregateException aggr)
					return aggr.InnerExceptions.ToArray();
				else if (InnerException != null)
					return new Exception[] { InnerException };
				else return Array.Empty<Exception>();
			}
		}

		/// <summary>Exception for a locked file that is empty.</summary>
		public class EmptyFileException: EndOfStreamException
		{
			/// <summary>Hide from out make-up.</summary>
			internal EmptyFileException() { }
		}

		/// <summary>Exception for a locked file that contains only zero-bytes.</summary>
		public class FileContainsOnlyZeroesException : IOException
		{
			/// <summary>Hide from out make-up.</summary>
			internal FileContainsOnlyZeroesException() { }
		}

		/// <summary>Provide an outer wrapper for an inner FileStream, so that methods
		/// of the FileStream are indirect rather than access limited (API limit write/dispose)
		/// where insufficent access rights cant be presented in the filesystem level.
		/// </summary>
		private class EchoStream: Stream
		{
			/// <summary>The wrapped file stream.</summary>
			private readonly Stream stream;
			/// <summary>Stream origin for underlying file, which is a locked file
			/// with means by read-only sharing attributes etc.</summary>
			private FileLocker parent;

			/// <summary>Wrap the given file stream without changing its state.</summary>
			/// <param name="streamToWrap">File stream to wrap.</param>
			/// <param name="isReadOnly">Determins if the wrapper is setup as readOnly,
			/// for safe and convinient behaviour.</param>
			/// <param name="parentLocker">File locker that owns the responsibility for the
			/// underlying resource used to create the stream.</param>
			internal EchoStream(Stream streamToWrap, bool isReadOnly, FileLocker parentLocker)
			{
				stream = streamToWrap ?? throw new ArgumentNullException(nameof(stream));
				IsReadOnly = isReadOnly;
				parent = parentLocker ?? throw new ArgumentNullException(nameof(parent));
			}

			/// <summary>Dispose of this wrapper and report it to the parent locker,
			/// the underlying stream stays open. Further access to the wrapper throws.</summary>
			/// <param name="disposing">If a programatic dispose is requested,
			/// per standard for this API.</param>
			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);

				// Mark disposal and report to parent as being disposed.
				// We want this before calling parent, so none-recursion
				// and other aspects during disposal is intact...
				FileLocker theParent = Interlocked.Exchange(ref parent, null);
				theParent?.OnWrapperDisposed(this);
			}

			/// <summary>Determines if this object is disposed,
			/// which is the case if 'parent' is null...</summary>
			private bool IsDisposed {
				get => (Interlocked.CompareExchange(ref parent, null, null) == null);
			}

			/// <summary>Throw ObjectDisposedException if this wrapper is disposed.</summary>
			/// <exception cref="ObjectDisposedException">Exception if disposed.</exception>
			private void ThrowIfDisposed()
			{
				if (IsDisposed) throw new ObjectDisposedException(null);
			}

			/// <summary>True if this wrapper stream is read-only.</summary>
			internal bool IsReadOnly { get; }
			/// <summary>Throw InvalidOperationException if Read-Only mode is set.</summary>
			/// <exception cref="InvalidOperationException">If write is not allowed.</exception>
			private void ThrowIfReadOnly()
			{
				if (IsReadOnly) throw new InvalidOperationException("Write operations invalid for read-only stream!");
			}

			/// <summary>Indicate wrapper stream is readable or not.</summary>
			public override bool CanRead {
				get {
					ThrowIfDisposed();
					return stream.CanRead;
				}
			}
			/// <summary>Indicate wrapper stream is writable or not.</summary>
			public override bool CanWrite {
				get {
					ThrowIfDisposed();
					return (stream.CanWrite && !IsReadOnly);
				}
			}
			/// <summary>Indicate wrapper stream is seekable or not.</summary>
			public override bool CanSeek {
				get {
					ThrowIfDisposed();
					return stream.CanSeek;
				}
			}
			/// <summary>Indicate wrapper stream is time-outable or not.</summary>
			public override bool CanTimeout {
				get {
					// Enforce otherwise default aspects:
					return false;
				}
			}

			/// <summary>Get the length of underlying stream, in bytes.</summary>
			public override long Length {
				get {
					ThrowIfDisposed();
					try { return stream.Length; }
					catch (Exception ex) {
						if (ShouldRethrowAsIs(ex)) throw;
						throw new UserFacingIOException(ex, parent?.filePath);
					}
				}
			}
			/// <summary>Get or Set the position of the underlying stream.</summary>
			/// <exception cref="ObjectDisposedException">If the object is disposed.</exception>
			public override long Position {
				get {
					ThrowIfDisposed();
					try { return stream.Position; }
					catch (Exception ex) {
						if (ShouldRethrowAsIs(ex)) throw;
						throw new UserFacingIOException(ex, parent?.filePath);
					}
				}
				set {
					ThrowIfDisposed();
					try { stream.Position = value; }
					catch (Exception ex) {
						if (ShouldRethrowAsIs(ex)) throw;
						throw new UserFacingIOException(ex, parent?.filePath);
					}
				}
			}
			/// <summary>Set the position of the underlying stream.</summary>
			/// <param name="offset">Offset in the file, with an implied origin, to move to.</param>
			/// <param name="origin">Origin for the file position given by offset.</param>
			/// <returns>The new position in the stream.</returns>
			/// <exception cref="ObjectDisposedException">If the object is disposed.</exception>
			public override long Seek(long offset, SeekOrigin origin)
			{
				ThrowIfDisposed();
				try { return stream.Seek(offset, origin); }
				catch (Exception ex) {
					if (ShouldRethrowAsIs(ex)) throw;
					throw new UserFacingIOException(ex, parent?.filePath);
				}
			}
			/// <summary>Set the length address on the disk for the underlying locked file.
			/// It may re-allocate the underlying data to accomodate that, or truncate.</summary>
			/// <param name="value">Address to locate last byte & EOF marker at.</param>
			/// <exception cref="ObjectDisposedException">If the object is disposed.</exception>
			/// <exception cref="InvalidOperationException">If the object is read-only.</exception>
			public override void SetLength(long value)
			{
				ThrowIfDisposed();
				ThrowIfReadOnly();
				try { stream.SetLength(value); }
				catch (Exception ex) {
					if (ShouldRethrowAsIs(ex)) throw;
					throw new UserFacingIOException(ex, parent?.filePath);
				}
			}

			/// <summary>Read a byte from the underlying stream.</summary>
			/// <returns>Read byte value, which is in the lower 8-bits of a 32-bit integer.</returns>
			/// <exception cref="ObjectDisposedException">If the object is disposed.</exception>
			public override int ReadByte()
			{
				ThrowIfDisposed();
				try { return stream.ReadByte(); }
				catch (Exception ex) {
					if (ShouldRethrowAsIs(ex)) throw;
					throw new UserFacingIOException(ex, parent?.filePath);
				}
			}
			/// <summary>Read one or more byte(s) from the underlying stream inside.</summary>
			/// <param name="buffer">Buffer to read bytes into.</param>
			/// <param name="offset">Offset within buffer to write bytes to.</param>
			/// <param name="count">Max number of bytes to read.</param>
			/// <returns>Number of bytes actually read, with EOF (or possibly hardware block?) is 0.</returns>
			/// <exception cref="ObjectDisposedException">If the object is disposed.</exception>
			public override int Read(byte[] buffer, int offset, int count)
			{
				ThrowIfDisposed();
				try { return stream.Read(buffer, offset, count); }
				catch (Exception ex) {
					if (ShouldRethrowAsIs(ex)) throw;
					throw new UserFacingIOException(ex, parent?.filePath);
				}
			}
			/// <summary>Read one or more byte(s) from the underlying stream inside.</summary>
			/// <param name="buffer">Buffer to read bytes into.</param>
			/// <param name="offset">Offset within buffer to write bytes to.</param>
			/// <param name="count">Max number of bytes to read.</param>
			/// <param name="cancellationToken">Token for cancelling the operation, default is fine.</param>
			/// <returns>Number of bytes actually read, with EOF (or possibly hardware block?) is 0.</returns>
			/// <exception cref="ObjectDisposedException">If the object is disposed.</exception>
			public override System.Threading.Tasks.Task<int> ReadAsync(
				byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
			{
				ThrowIfDisposed();
				try { return stream.ReadAsync(buffer, offset, count, cancellationToken); }
				catch (Exception ex) {
					if (ShouldRethrowAsIs(ex)) throw;
					throw new UserFacingIOException(ex, parent?.filePath);
				}
			}

			/// <summary>Writes a single byte into the underlying file on disk.
			/// Writes definetly happen IF NO EXCEPTION IS THROWN (cache IO).</summary>
			/// <param name="value">Bit-mask in the low 8-bits of the value, for the byte to write.</param>
			/// <exception cref="ObjectDisposedException">If the object is disposed.</exception>
			/// <exception cref="InvalidOperationException">If the object is read-only.</exception>
			public override void WriteByte(byte value)
			{
				ThrowIfDisposed();
				ThrowIfReadOnly();
				try { stream.WriteByte(value); }
				catch (Exception ex) {
					if (ShouldRethrowAsIs(ex)) throw;
					throw new UserFacingIOException(ex, parent?.filePath);
				}
			}
			/// <summary>Writes a series of bytes into the underlying file on disk.
			/// Writes definetly happen IF NO EXCEPTION IS THROWN (cache IO).</summary>
			/// <param name="buffer">Bytes to write.</param>
			/// <param name="offset">Offset of first byte to use as input in buffer.</param>
			/// <param name="count">Number of bytes to write.</param>
			/// <exception cref="ObjectDisposedException">If the object is disposed.</exception>
			/// <exception cref="InvalidOperationException">If the object is read-only.</exception>
			public override void Write(byte[] buffer, int offset, int count)
			{
				ThrowIfDisposed();
				ThrowIfReadOnly();
				try { stream.Write(buffer, offset, count); }
				catch (Exception ex) {
					if (ShouldRethrowAsIs(ex)) throw;
					throw new UserFacingIOException(ex, parent?.filePath);
				}
			}
			/// <summary>Writes a buffer of bytes into the underlying file at current position.
			/// Writes definetly happen IF NO EXCEPTION IS THROWN (cache IO).</summary>
			/// <param name="buffer">Buffer pointing at input data to write to disk.</param>
			/// <param name="offset">Offset in buffer where first byte of input is provided.</param>
			/// <param name="count">Number of bytes to write.</param>
			/// <param name="cancellationToken">Token for cancelling the operation, default is fine.</param>
			/// <returns>Task object encapsuslating the op, from which results can be awaited.</returns>
			/// <exception cref="ObjectDisposedException">If the object is disposed.</exception>
			/// <exception cref="InvalidOperationException">If the object is read-only.</exception>
			public override System.Threading.Tasks.Task WriteAsync(
				byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
			{
				ThrowIfDisposed();
				ThrowIfReadOnly();
				try { return stream.WriteAsync(buffer, offset, count, cancellationToken); }
				catch (Exception ex) {
					if (ShouldRethrowAsIs(ex)) throw;
					throw new UserFacingIOException(ex, parent?.filePath);
				}
			}

			/// <summary>Flush any pending writes that have not been applied to disk yet.
			/// Writes definetly happen IF NO EXCEPTION IS THROWN (cache IO).
			/// 
			/// Since we use WriteThrough, there should be no need for this...</summary>
			/// <exception cref="ObjectDisposedException">If the object is disposed.</exception>
			/// <exception cref="InvalidOperationException">If the object is read-only.</exception>
			public override void Flush()
			{
				ThrowIfDisposed();
				ThrowIfReadOnly();
				try { stream.Flush(); }
				catch (Exception ex) {
					if (ShouldRethrowAsIs(ex)) throw;
					throw new UserFacingIOException(ex, parent?.filePath);
				}
			}
			/// <summary>Flush any pending writes that have not been applied to disk yet.
			/// Writes definetly happen IF NO EXCEPTION IS THROWN (cache IO).
			/// 
			/// Since we use WriteThrough, there should be no need for this...</summary>
			/// <param name="cancellationToken">Token for cancelling the operation, default is fine.</param>
			/// <returns>Task object encapsuslating the op, from which results can be awaited.</returns>
			/// <exception cref="ObjectDisposedException">If the object is disposed.</exception>
			/// <exception cref="InvalidOperationException">If the object is read-only.</exception>
			public override System.Threading.Tasks.Task FlushAsync(System.Threading.CancellationToken cancellationToken)
			{
				ThrowIfDisposed();
				ThrowIfReadOnly();
				try { return stream.FlushAsync(cancellationToken); }
				catch (Exception ex) {
					if (ShouldRethrowAsIs(ex)) throw;
					throw new UserFacingIOException(ex, parent?.filePath);
				}
			}

			/// <summary>Copy all contents of the underlying stream to a destination stream.</summary>
			/// <param name="destination">File stream to write results to.</param>
			/// <param name="bufferSize">Number of bytes to fetch to memory at a time.</param>
			/// <param name="cancellationToken">Token for cancelling the operation, default is fine.</param>
			/// <returns>Task object encapsuslating the op, from which results can be awaited.</returns>
			/// <exception cref="ObjectDisposedException">If the object is disposed.</exception>
			public override System.Threading.Tasks.Task CopyToAsync(
				Stream destination, int bufferSize, System.Threading.CancellationToken cancellationToken)
			{
				ThrowIfDisposed();
				try { return stream.CopyToAsync(destination, bufferSize, cancellationToken); }
				catch (Exception ex) {
					if (ShouldRethrowAsIs(ex)) throw;
					throw new UserFacingIOException(ex, parent?.filePath);
				}
			}
		}
	}
}
