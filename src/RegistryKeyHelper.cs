/*
 * Wraps a RegistryKey so that every child opened through it is cached by name and disposed along
 * with it, letting callers open nested keys without tracking each one. Registry failures turn into
 * null, empty arrays or false, while any use after Dispose throws ObjectDisposedException. Value
 * and subkey name lists are read once and reused, so later registry changes are not seen by the
 * same instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Zennorio.Utils
{
    /// <summary>
    /// Wrapping of registry keys to IDisposable with Registry.
    /// </summary>
    /// <remarks>
    /// Passing child keys to a RegistryKey object does not dispose it properly, in spite of what the MS documentation states.
    /// </remarks>
    internal class RegistryKeyHelper : IDisposable
    {
        private readonly RegistryKey key;
        private readonly bool canDisposeKey;

        /// <summary>
        /// Children opened through TryOpenSubKey, keyed ignoring case so Foo and foo reuse one
        /// helper; Dispose walks this tree.
        /// </summary>
        private readonly Dictionary<string, RegistryKeyHelper> subKeys;

        private bool isDisposed;

        /// <summary>
        /// Filled on first access and kept for the life of the instance.
        /// </summary>
        private string[] valueNames;
        private string[] subKeyNames;

        private RegistryKeyHelper(RegistryKey k, bool canDispose)
        {
            this.key = k ?? throw new ArgumentNullException(nameof(k));
            this.canDisposeKey = canDispose;
            this.subKeys = new Dictionary<string, RegistryKeyHelper>(StringComparer.OrdinalIgnoreCase);
        }

        internal static RegistryKeyHelper FromHKLM() => new RegistryKeyHelper(Registry.LocalMachine, false);

        /// <summary>
        /// The new RegistryKey takes over the SafeRegistryHandle; ownsHandle decides whether
        /// releasing it closes the native handle.
        /// </summary>
        internal static RegistryKeyHelper FromHandle(IntPtr ptr, bool ownsHandle)
            => new RegistryKeyHelper(RegistryKey.FromHandle(new SafeRegistryHandle(ptr, ownsHandle)), true);

        #region IDisposable
        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (isDisposed) return;

            if (canDisposeKey)
            {
                try { key.Dispose(); }
                catch { }
            }

            // Cascades to every cached child, which in turn disposes its own children.
            foreach (var subKey in subKeys.Values)
                subKey.Dispose();

            subKeys.Clear();

            this.isDisposed = true;
        }
        #endregion

        /// <summary>
        /// OpenSubKey opens read-only and returns null for a missing key; the constructor then
        /// throws ArgumentNullException, which is caught here, so a missing key also ends as false.
        /// </summary>
        internal static bool TryOpenSubKey(RegistryKey parent, string name, out RegistryKeyHelper helper)
        {
            try
            {
                var subKey = parent.OpenSubKey(name);
                helper = new RegistryKeyHelper(subKey, true);
                return true;
            }
            catch
            {
                helper = null;
                return false;
            }
        }

        internal string[] ValueNames
        {
            get
            {
                if (this.isDisposed) throw new ObjectDisposedException(null);

                if (this.valueNames == null)
                {
                    // An access error leaves an empty array cached, so the read is not retried.
                    try { this.valueNames = key.GetValueNames(); }
                    catch { this.valueNames = new string[0]; }
                }

                return this.valueNames;
            }
        }

        internal object GetValueObject(string name)
        {
            if (this.isDisposed) throw new ObjectDisposedException(null);

            try { return key.GetValue(name); }
            catch { return null; }
        }

        /// <summary>
        /// Formats numeric values invariantly (a DWORD 9 gives "9"), returns strings unchanged and
        /// uses ToString for other types; a missing value or read error gives null.
        /// </summary>
        internal string GetValueString(string name)
        {
            if (this.isDisposed) throw new ObjectDisposedException(null);

            try
            {
                var v = key.GetValue(name);
                var f = v as IFormattable;
                return (f != null) ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString();
            }
            catch
            {
                return null;
            }
        }

        internal string[] SubKeyNames
        {
            get
            {
                if (isDisposed) throw new ObjectDisposedException(null);

                if (this.subKeyNames == null)
                {
                    try { subKeyNames = key.GetSubKeyNames(); }
                    catch { subKeyNames = new string[0]; }
                }

                return subKeyNames;
            }
        }

        internal bool TryOpenSubKey(string name, out RegistryKeyHelper helper)
        {
            if (this.isDisposed) throw new ObjectDisposedException(null);

            // A name opened earlier returns the cached helper instead of a new handle.
            if (this.subKeys.TryGetValue(name, out helper))
                return true;

            if (TryOpenSubKey(key, name, out helper))
            {
                this.subKeys.Add(name, helper);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lazy sequence: keys open only as the caller iterates, and names that fail to open are
        /// skipped.
        /// </summary>
        internal IEnumerable<RegistryKeyHelper> OpenSubKeys()
        {
            if (this.isDisposed) throw new ObjectDisposedException(null);

            foreach (var skName in this.SubKeyNames)
            {
                RegistryKeyHelper helper;
                if (this.TryOpenSubKey(skName, out helper))
                    yield return helper;
            }
        }
    }
}
