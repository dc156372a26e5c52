/*
 * String helpers: null-aware case-insensitive equality, a non-blank test, appending an ending, and
 * a directory containment test built on that appending.
 */
using System;
using System.IO;

namespace IXRIVIA
{
    public static class StringExtensions
    {
        public static bool IEquals(this string target, string comparison)
        {
            // Two nulls are equal and a single null is not. Otherwise the ordinal case-insensitive
            // comparison decides.
            return (target == null && comparison == null) || (target != null && target.Equals(comparison, StringComparison.OrdinalIgnoreCase));
        }

        public static bool HasValue(this string target)
        {
            return !string.IsNullOrWhiteSpace(target);
        }

        public static bool IsSubPathOf(this string path, string baseDirPath)
        {
            string normalizedPath = Path.GetFullPath(path.Replace('/', '\\').WithEnding("\\"));

            string normalizedBaseDirPath = Path.GetFullPath(baseDirPath.Replace('/', '\\').WithEnding("\\"));

            // Both sides end in a backslash before the comparison, so "C:\data\a" is inside
            // "C:\data" but "C:\database" is not, and a path counts as inside itself.
            return normalizedPath.StartsWith(normalizedBaseDirPath, StringComparison.OrdinalIgnoreCase);
        }

        public static string WithEnding(this string str, string ending)
        {
            if (str == null)
                return ending;

            string result = str;

            // include these cases
            // * Append no characters
            // * Append up to N characters, where N is ending length
            for (int i = 0; i <= ending.Length; i++)
            {
                // Appends the shortest tail of ending that completes the string: "ab" with "bc"
                // tries "ab", then "abc", and returns "abc".
                string candidate = result + Right(ending, i);
                if (candidate.EndsWith(ending))
                    return candidate;
            }

            return result;
        }

        public static string Right(this string value, int length)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length", length, "Length is less than zero");
            }

            // A length at or above the string's length returns the whole string.
            return (length < value.Length) ? value.Substring(value.Length - length) : value;
        }
    }
}
