/*
 * Tests SafeAdd on an Exception.Data dictionary. A repeated key is stored under "_2", "_3" and so
 * on instead of throwing, and a null key is stored as "<null>". A Func value is evaluated, and if
 * it throws, the text of its exception is stored instead.
 */
using System;
using Xunit;

namespace Zennorio.Utils.Tests
{
    public class ZennorioUtilsExtensionsTests
    {
        [Fact]
        public void SafeAdd_NumbersRepeatedKeysAndNamesTheNullKey()
        {
            var data = new Exception().Data;

            data.SafeAdd("port", "COM1");
            data.SafeAdd("port", "COM2");
            // The Func overload shares the numbering, so it becomes the third entry.
            data.SafeAdd("port", () => "COM3");
            data.SafeAdd(null, "none");

            Assert.Equal("COM1", data["port"]);
            Assert.Equal("COM2", data["port_2"]);
            Assert.Equal("COM3", data["port_3"]);
            Assert.Equal("none", data["<null>"]);
        }

        [Fact]
        public void SafeAdd_StoresTheTextOfAThrowingFunc()
        {
            var data = new Exception().Data;

            data.SafeAdd("value", () => throw new InvalidOperationException("no value"));

            Assert.Contains("InvalidOperationException: no value", (string)data["value"]);
        }
    }
}
