/*
 * Tests FindFirstMatch, which reads a JSON array of rule sets, each a result name followed by
 * [key, pattern] pairs, and returns the first name whose patterns all match the input dictionary.
 * The cases show that a pattern must match the whole value and that a missing key fails its rule.
 * Errors go to an optional callback: a malformed rule set list gives one error and null, while a
 * bad pattern is reported with its rule set index and later sets are still tried.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Zennorio.Utils.Tests
{
    public class JsonRegexMatchTests
    {
        /// <summary>
        /// In the C# text "1\\d{4}" becomes, after JSON unescaping, the regex 1\d{4}: a 1 followed
        /// by four digits. "Win" only matches the exact value Win.
        /// </summary>
        private const string RuleSets = @"[
            [""win10"", [""os"", ""Windows""], [""build"", ""1\\d{4}""]],
            [""win"", [""os"", ""Win""]],
            [""any-windows"", [""os"", ""Win.*""]]
        ]";

        private static Dictionary<string, string> Input(string os, string build = null)
        {
            var input = JsonRegexMatch.CreateDict();
            input["os"] = os;
            if (build != null) input["build"] = build;
            return input;
        }

        [Fact]
        public void FindFirstMatch_ReturnsTheFirstRuleSetWhoseRulesAllMatch()
        {
            Assert.Equal("win10", JsonRegexMatch.FindFirstMatch(Input("Windows", "19045"), RuleSets));
            // 22631 does not start with 1, and "Win" does not match all of "Windows", so the third
            // set wins; a parsed JArray is accepted as well.
            Assert.Equal("any-windows", JsonRegexMatch.FindFirstMatch(Input("Windows", "22631"), JArray.Parse(RuleSets)));
            // With no "build" key the first set fails.
            Assert.Equal("any-windows", JsonRegexMatch.FindFirstMatch(Input("Windows"), RuleSets));
            // "Win.*" must match from the start of the value, so "Linux Windows" fails.
            Assert.Null(JsonRegexMatch.FindFirstMatch(Input("Linux Windows"), RuleSets));
            // The whole-value rule applies to the whole alternation, so "Win|Mac" rejects
            // "Windows".
            Assert.Null(JsonRegexMatch.FindFirstMatch(Input("Windows"), @"[[""alt"", [""os"", ""Win|Mac""]]]"));
        }

        [Fact]
        public void FindFirstMatch_ReportsRuleSetsThatFailToParse()
        {
            // Truncated JSON, a number where a pattern should be, and a set given as a string
            // instead of an array.
            foreach (var json in new[] { "[[\"a\", [\"os\"", "[[\"a\", [\"os\", 5]]]", "[\"a\"]" })
            {
                var exceptions = new List<Exception>();
                Assert.Null(JsonRegexMatch.FindFirstMatch(Input("Windows"), json, exceptions.Add));
                Assert.Single(exceptions);
            }
        }

        [Fact]
        public void FindFirstMatch_ReportsABadPatternAndGoesOnToLaterSets()
        {
            var exceptions = new List<Exception>();

            // "(" is not a valid regex.
            var match = JsonRegexMatch.FindFirstMatch(Input("Windows"), @"[[""bad"", [""os"", ""(""]], [""good"", [""os"", ""W.*""]]]", exceptions.Add);

            Assert.Equal("good", match);
            Assert.Contains("rule set index: 0", Assert.Single(exceptions).Message);
        }
    }
}
