/*
 * Describes one JSON-configured rule that decides whether a process's window matches.
 * ExclusionType picks the value to compare: the executable path, the process name or the window
 * title. Flags picks a single comparison (equals, contains, starts with, ends with or regex), and
 * an extra bit can make it case-insensitive. IsMatch never throws and returns false on any
 * failure.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace IXRIVIA.Configuration
{
    /// <summary>
    /// Describes a rule to exclude a window from all-hide in aggressive topmost mode. All fields within
    /// a rule are evaluated.
    /// </summary>
    class AggressiveTopMostHideWindowExclusionRule
    {
        /// <summary>
        /// Cache for TestRegex, set on first access and never rebuilt, so later changes to Test or
        /// Flags do not reach the regex.
        /// </summary>
        private Regex _testRegex;

        /// <summary>
        /// Comment describing the exclusion rule, included for informative purposes only.
        /// </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// The type of test to be performed. Based off the <see cref="HideWindowExclusionType"/> enumeration.
        /// </summary>
        [JsonProperty("type")]
        public HideWindowExclusionType ExclusionType { get; set; }

        /// <summary>
        /// The windows attribute to test. 
        /// </summary>
        [JsonProperty("test")]
        public string Test { get; set; }

        /// <summary>
        /// Lazily evaluated <see cref="Regex"/> for use in testing for a match.
        /// </summary>
        [JsonIgnore]
        private Regex TestRegex
        {
            get
            {
                if (_testRegex == null)
                {
                    // RegexOptions.Compiled is always set, and IgnoreCase is added only when Flags
                    // carries the CaseInsensitive bit.
                    _testRegex = new Regex(Test, ((Flags & HideWindowExclusionFlags.CaseInsensitive) == HideWindowExclusionFlags.CaseInsensitive ? RegexOptions.Compiled | RegexOptions.IgnoreCase : RegexOptions.Compiled));
                }

                return _testRegex;
            }
        }

        /// <summary>
        /// Performs the evaluation based on the rule's conditions and configured properties.
        /// </summary>
        /// <param name="toMatch">This process whose associated window is being examined for </param>
        /// <returns>True if the rule is affirmed (window matches the exclusion criteria); false if the rule is negated (window does not match the exclusion criteria).</returns>
        public bool IsMatch(Process toMatch, String windowTitle)
        {
            try
            {
                // Removes the case bit so the remainder names only the comparison kind.
                var flags = Flags & ~HideWindowExclusionFlags.CaseInsensitive;                // ~ is NOT bit-wise operator
                // x & (x - 1) clears the lowest set bit, so any remainder means two or more bits.
                // For example 0b0110 & 0b0101 = 0b0100, which is rejected, while 0b0100 & 0b0011 =
                // 0, which passes. A zero remainder also passes.
                if ((flags & (flags - 1)) != 0)     // if more than one flag is set we can't pick an appropriate compare
                    return false;

                // An unknown ExclusionType yields null, and the string calls below then throw into
                // the catch. Reading MainModule can throw for some processes, which also ends in
                // false.
                var testableValue =  ExclusionType switch
                {
                    HideWindowExclusionType.ByExecutablePath => toMatch.MainModule.FileName,
                    HideWindowExclusionType.ByProcessName => toMatch.ProcessName,
                    HideWindowExclusionType.ByWindowTitle => windowTitle,
                    _ => null,
                };

                // The case-insensitive arms lowercase both sides with ToLower before comparing.
                // The regex arm relies on the options chosen when TestRegex was built. Any other
                // remainder, including zero unless it equals one of the arms, returns false.
                return flags switch
                {
                    HideWindowExclusionFlags.Equals => (Flags & HideWindowExclusionFlags.CaseInsensitive) == HideWindowExclusionFlags.CaseInsensitive ? Test.ToLower() == testableValue.ToLower() : Test == testableValue,
                    HideWindowExclusionFlags.Regex => TestRegex.IsMatch(testableValue),
                    HideWindowExclusionFlags.Contains => (Flags & HideWindowExclusionFlags.CaseInsensitive) == HideWindowExclusionFlags.CaseInsensitive ? testableValue.ToLower().Contains(Test.ToLower()) : testableValue.Contains(Test),
                    HideWindowExclusionFlags.StartsWith => (Flags & HideWindowExclusionFlags.CaseInsensitive) == HideWindowExclusionFlags.CaseInsensitive ? testableValue.ToLower().StartsWith(Test.ToLower()) : testableValue.StartsWith(Test),
                    HideWindowExclusionFlags.EndsWith => (Flags & HideWindowExclusionFlags.CaseInsensitive) == HideWindowExclusionFlags.CaseInsensitive ? testableValue.ToLower().EndsWith(Test.ToLower()) : testableValue.EndsWith(Test),
                    _ => false,
                };
            }
            catch
            {
            }

            // Reached after any exception, such as a null Test or value, or an invalid regex
            // pattern.
            return false;
        }

        /// <summary>
        /// Composition flags.
        /// </summary>
        [JsonProperty("flags")]
        public HideWindowExclusionFlags Flags { get; set; } = HideWindowExclusionFlags.Equals;
    }
}
