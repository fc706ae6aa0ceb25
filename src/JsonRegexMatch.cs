/*
 * Returns the name of the first rule set in a JSON array of rule sets where every rule's regex
 * fully matches the dictionary value stored under that rule's key. The expected shape is [["name",
 * ["key", "pattern"], ...], ...]. The JSON is parsed into RuleSet objects, each owning Rule
 * objects that point back to it. Both keep their array index and JSON line number for error
 * messages. Parse and regex errors are never thrown to the caller; they go to the optional
 * onException callback, and null is returned. Rule sets are tried in array order, so an earlier
 * match wins over a later one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zennorio.Utils
{
	public static class JsonRegexMatch
	{
		/// <summary>
		/// Ordinal comparison, so dictionaries made by CreateDict treat "Id" and "id" as different
		/// keys and ignore culture.
		/// </summary>
		public static readonly StringComparer RuleSetNameComparer = StringComparer.Ordinal;

		public static Dictionary<string, string> CreateDict()
		{
			return new Dictionary<string, string>(RuleSetNameComparer);
		}

		/// <summary>
		/// A parse failure and "no rule set matched" both return null; only onException tells them
		/// apart.
		/// </summary>
		public static string FindFirstMatch(IReadOnlyDictionary<string, string> inputDict,
		                                    string json,
		                                    Action<Exception> onException = null)
		{
			RuleSet[] ruleSets;
			try
			{
				ruleSets = ParseRuleSets(json);
			}
			catch (Exception ex)
			{
				onException?.Invoke(ex);
				return null;
			}

			return FindFirstMatch(inputDict, ruleSets, onException)?.Name;
		}

		public static string FindFirstMatch(IReadOnlyDictionary<string, string> inputDict,
		                                    JArray array,
		                                    Action<Exception> onException = null)
		{
			RuleSet[] ruleSets;
			try
			{
				ruleSets = ParseRuleSets(array);
			}
			catch (Exception ex)
			{
				onException?.Invoke(ex);
				return null;
			}

			return FindFirstMatch(inputDict, ruleSets, onException)?.Name;
		}

		/// <summary>
		/// A rule set whose regex throws is reported through onException, and the search goes on to
		/// the next set. A set holding only a name has no rules, so it matches any input, even a
		/// null dictionary.
		/// </summary>
		private static RuleSet FindFirstMatch(IReadOnlyDictionary<string, string> inputDict,
		                                      RuleSet[] ruleSets,
		                                      Action<Exception> onException)
		{
			try
			{
				if (ruleSets == null ||
				    ruleSets.Length == 0)
					return null;

				foreach (RuleSet rs in ruleSets)
					if (rs.AreAllMatching(inputDict, out Exception ex))
						return rs;
					else if (ex != null)
						onException?.Invoke(ex);
			}
			catch (Exception ex)
			{
				onException?.Invoke(ex);
			}

			return null;
		}

		private static RuleSet[] ParseRuleSets(string json)
		{
			using (var reader = new StringReader(json))
			using (var jsonReader = new JsonTextReader(reader))
			{
				// Line info is loaded so GetLineNumber can put JSON line numbers into error
				// messages. JArray.Load throws if the root value is not an array.
				JArray root = JArray.Load(jsonReader, new JsonLoadSettings {LineInfoHandling = LineInfoHandling.Load});
				return ParseRuleSets(root);
			}
		}

		private static RuleSet[] ParseRuleSets(JArray array)
		{
			if (array == null)
				throw new ArgumentNullException(nameof(array));

			var ruleSets = new List<RuleSet>();
			for (int i = 0; i < array.Count; i++)
			{
				JToken ruleSetToken = array[i];
				// One malformed item, such as a string at index 2, aborts the whole parse, not
				// just that rule set.
				if (ruleSetToken.Type != JTokenType.Array)
					throw new FormatException(string.Format("Unexpected item in array of rule sets: array expected but found {0} instead! (item index: {1})",
					                                        ruleSetToken.Type,
					                                        i));

				var ruleSetJson = (JArray)ruleSetToken;
				RuleSet ruleSet = RuleSet.Parse(ruleSetJson, i);
				ruleSets.Add(ruleSet);
			}

			return ruleSets.ToArray();
		}

		internal class Rule
		{
			internal Rule(string key, string pattern, int ruleIndex, int jsonLineNumber, RuleSet parent)
			{
				Key            = key;
				Pattern        = pattern;
				RuleIndex      = ruleIndex;
				JsonLineNumber = jsonLineNumber;
				Parent         = parent ?? throw new ArgumentNullException(nameof(parent));
			}

			internal string Key { get; }
			internal string Pattern { get; }
			internal int RuleIndex { get; }
			internal int JsonLineNumber { get; }
			internal RuleSet Parent { get; }

			private static string ToDebugPosition(RuleSet parent, int ruleIndex, int jsonLineNumber)
			{
				return FormattableString.Invariant($"{RuleSet.ToDebugPosition(parent)}; rule index: {ruleIndex}; rule line: {jsonLineNumber}");
			}

			internal string DebugPosition => ToDebugPosition(Parent, RuleIndex, JsonLineNumber);

			internal bool IsMatch(IReadOnlyDictionary<string, string> inputDict, out Exception exception)
			{
				string input            = null;
				// A null dictionary or a missing key counts as a plain non-match with no
				// exception. A null Key is looked up as the empty string.
				bool   keyFoundInDict = inputDict?.TryGetValue(Key ?? string.Empty, out input) ?? false;

				if (!keyFoundInDict)
				{
					exception = null;
					return false;
				}

				return IsMatch(input, out exception);
			}

			internal bool IsMatch(string input, out Exception exception)
			{
				exception = null;

				try
				{
					// Anchor the whole pattern, so that the anchors bind to every alternative:
					string pattern = "^(?:" + (Pattern ?? string.Empty) + ")$";

					// For example, "a|b" becomes ^(?:a|b)$, so "xb" fails; with ^a|b$ it would
					// match through b$. Singleline lets . match newlines. A null input is matched
					// as "", so a pattern such as ".*" accepts it.
					return Regex.IsMatch(input ?? string.Empty, pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant);
				}
				catch (Exception ex)
				{
					// An invalid pattern throws when the regex is built and is caught here too. It
					// is wrapped with its position and the rule simply does not match.
					exception = new Exception($"Failed to match input \"{input}\" to pattern \"{Pattern}\"! ({DebugPosition})",
					                          ex);

					return false;
				}
			}

			internal static Rule Parse(JArray array, int ruleIndex, RuleSet parent)
			{
				if (array == null)
					throw new ArgumentNullException(nameof(array));

				int jsonLineNumber = GetLineNumber(array);
				// Items after the second are ignored.
				if (array.Count < 2)
					throw new FormatException(string.Format("At least 2 items expected in a rule, but found {0} instead! ({1})",
					                                        array.Count,
					                                        ToDebugPosition(parent, ruleIndex, jsonLineNumber)));

				// Both key and pattern must be JSON strings or null; a number such as 5 throws
				// FormatException.
				string key     = JsonRegexMatch.ToString(array[0]);
				string pattern = JsonRegexMatch.ToString(array[1]);

				return new Rule(key, pattern, ruleIndex, jsonLineNumber, parent);
			}
		}

		internal class RuleSet
		{
			internal RuleSet(string name, int ruleSetIndex, int jsonLineNumber)
			{
				// A null or empty name throws ArgumentException rather than FormatException; the
				// public callers catch both.
				if (string.IsNullOrEmpty(name))
					throw new ArgumentException("Name null or empty!");

				Name           = name;
				RuleSetIndex   = ruleSetIndex;
				JsonLineNumber = jsonLineNumber;
			}

			internal string Name { get; }
			internal int RuleSetIndex { get; }
			internal int JsonLineNumber { get; }
			internal List<Rule> Rules { get; } = new List<Rule>();

			private static string ToDebugPosition(string name, int ruleSetIndex, int jsonLineNumber)
			{
				return FormattableString.Invariant($"rule set name: \"{name}\"; rule set index: {ruleSetIndex}; rule set line: {jsonLineNumber}");
			}

			internal static string ToDebugPosition(RuleSet rs)
			{
				// A null rule set gives index and line values of -1.
				return ToDebugPosition(rs?.Name, rs?.RuleSetIndex ?? -1, rs?.JsonLineNumber ?? -1);
			}

			internal string DebugPosition => ToDebugPosition(Name, RuleSetIndex, JsonLineNumber);

			/// <summary>
			/// Stops at the first rule that does not match, so later rules are not evaluated. The
			/// exception is non-null only when that rule threw. A set with no rules returns true.
			/// </summary>
			internal bool AreAllMatching(IReadOnlyDictionary<string, string> inputDict, out Exception exception)
			{
				foreach (Rule rule in Rules)
					if (!rule.IsMatch(inputDict, out exception))
						return false;

				exception = null;
				return true;
			}

			internal static RuleSet Parse(JArray array, int ruleSetIndex)
			{
				if (array == null)
					throw new ArgumentNullException(nameof(array));

				int jsonLineNumber = GetLineNumber(array);
				if (array.Count == 0)
					throw new FormatException("At least 1 item expected in a rule set, but found 0 instead! ("
					                          + ToDebugPosition(null, ruleSetIndex, jsonLineNumber)
					                          + ")");

				string  name   = JsonRegexMatch.ToString(array[0]);
				var ruleSet = new RuleSet(name, ruleSetIndex, jsonLineNumber);

				// Starts at 1 because index 0 holds the name, so a rule's RuleIndex is its
				// position in the rule set array; the first rule is 1.
				for (int i = 1; i < array.Count; i++)
				{
					JToken ruleToken = array[i];

					if (ruleToken.Type != JTokenType.Array)
						throw new FormatException(string.Format("Unexpected item in rule set: array expected but found {0} instead! ({1})",
						                                        ruleToken.Type,
						                                        ToDebugPosition(ruleSet)));

					var ruleArray = (JArray)ruleToken;
					Rule rule    = Rule.Parse(ruleArray, i, ruleSet);

					ruleSet.Rules.Add(rule);
				}

				return ruleSet;
			}
		}

		internal static string ToString(JToken token)
		{
			// Only JSON null and JSON strings are accepted. Any other token throws FormatException
			// carrying its compact JSON text.
			if (token.Type == JTokenType.Null)
				return null;

			if (token.Type == JTokenType.String)
				return (string)token;

			// The try only guards message building, so a failing ToString still yields the
			// FormatException, with an empty quoted token.
			string tokenString = null;
			try
			{
				tokenString = token.ToString(Formatting.None);
			}
			catch
			{
				// ignore
			}

			throw new FormatException($"String json item expected, but found \"{tokenString}\" ({token.Type})!");
		}

		internal static int GetLineNumber(JToken token)
		{
			// Returns -1 when no line info exists, for example for a JArray built in code and
			// passed to the JArray overload.
			if (token is IJsonLineInfo lineInfo && lineInfo.HasLineInfo())
				return lineInfo.LineNumber;

			return -1;
		}
	}
}
