/*
 * Adds entries to a non-generic dictionary such as Exception.Data without throwing. Duplicate keys
 * get a number appended, and failures are reported through RaiseSilentErrorLog.
 */
using System;
using System.Collections;

namespace Zennorio.Utils
{
    public static class ZennorioUtilsExtensions
    {
        public static void SafeAdd(this IDictionary exceptionData, string key, string value)
        {
            if (exceptionData == null)
            {
                return;
            }

            if (key == null)
            {
                key = "<null>";
            }

            try
            {
                var keyTemp = key;
                var suffix = 2;

                // Duplicate keys get a numbered suffix: if 'id' and 'id_2' exist, the value is
                // added as 'id_3'.
                while (exceptionData.Contains(keyTemp))
                {
                    keyTemp = FormattableString.Invariant($"{key}_{suffix++}");
                }

                exceptionData.Add(keyTemp, value);
            }
            catch (Exception exception)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to add key-value pair to Exception.Data!", exception);
            }
        }


        public static void SafeAdd(this IDictionary exceptionData, string key, Func<string> getValue)
        {
            string value;

            try
            {
                // If the value factory throws, the exception's text is stored as the value
                // instead; a null factory gives a null value.
                value = getValue?.Invoke();
            }
            catch (Exception exception)
            {
                try
                {
                    value = exception.ToString();
                }
                catch (Exception convertToStringException)
                {
                    ZennorioUtils.RaiseSilentErrorLog("Failed to convert exception to string!", convertToStringException);
                    value = null;
                }
            }

            // A null dictionary is tolerated here too, because the string overload returns early.
            exceptionData.SafeAdd(key, value);
        }
    }
}
