// Stand-in for System.Management (WMI): the part of WQL the callers write, "SELECT cols FROM class"
// with an optional WHERE of comparisons (=, <>, !=, LIKE) joined by AND / OR.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal class WqlQuery
    {
        private static readonly Regex SelectPattern = new Regex(
            @"^\s*SELECT\s+(?<cols>.+?)\s+FROM\s+(?<cls>\w+)(?:\s+WHERE\s+(?<where>.+))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex TokenPattern = new Regex(
            @"\s*(?:(?<str>'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*"")|(?<op><>|!=|<=|>=|=|<|>)|(?<word>[\w.]+))",
            RegexOptions.Compiled);

        public string ClassName { get; private set; }

        private string[] _columns;

        // OR of ANDs of (property, operator, value)
        private List<List<Tuple<string, string, string>>> _where;

        public static WqlQuery Parse(string text)
        {
            var match = SelectPattern.Match(text);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }

            var cols = match.Groups["cols"].Value.Trim();
            return new WqlQuery
            {
                ClassName = match.Groups["cls"].Value,
                _columns = cols == "*" ? null : cols.Split(',').Select(c => c.Trim()).ToArray(),
                _where = match.Groups["where"].Success ? ParseWhere(match.Groups["where"].Value) : null
            };
        }

        private static List<List<Tuple<string, string, string>>> ParseWhere(string text)
        {
            var tokens = new List<Match>();
            for (var m = TokenPattern.Match(text); m.Success && m.Length > 0; m = m.NextMatch())
            {
                tokens.Add(m);
            }

            var ors = new List<List<Tuple<string, string, string>>> { new List<Tuple<string, string, string>>() };
            for (var i = 0; i < tokens.Count;)
            {
                var word = tokens[i].Groups["word"].Value;
                if (word.Equals("AND", StringComparison.OrdinalIgnoreCase))
                {
                    i++;
                    continue;
                }
                if (word.Equals("OR", StringComparison.OrdinalIgnoreCase))
                {
                    ors.Add(new List<Tuple<string, string, string>>());
                    i++;
                    continue;
                }
                if (i + 2 >= tokens.Count)
                {
                    throw new ManagementException("Invalid query");
                }

                var op = tokens[i + 1].Groups["op"].Success ? tokens[i + 1].Groups["op"].Value : tokens[i + 1].Groups["word"].Value.ToUpperInvariant();
                var literal = tokens[i + 2];
                var value = literal.Groups["str"].Success ? Unquote(literal.Groups["str"].Value) : literal.Groups["word"].Value;
                ors[ors.Count - 1].Add(Tuple.Create(word, op, value));
                i += 3;
            }

            return ors;
        }

        private static string Unquote(string quoted)
        {
            var sb = new StringBuilder();
            for (var i = 1; i < quoted.Length - 1; i++)
            {
                if (quoted[i] == '\\' && i + 1 < quoted.Length - 1)
                {
                    i++;
                }
                sb.Append(quoted[i]);
            }
            return sb.ToString();
        }

        public bool Matches(WmiInstance instance)
        {
            return _where == null || _where.Any(all => all.All(condition => Test(instance, condition)));
        }

        private static bool Test(WmiInstance instance, Tuple<string, string, string> condition)
        {
            var actual = instance.Get(condition.Item1);
            var text = actual is bool b ? (b ? "TRUE" : "FALSE") : actual?.ToString();
            switch (condition.Item2)
            {
                case "=":
                    return string.Equals(text, condition.Item3, StringComparison.OrdinalIgnoreCase);
                case "<>":
                case "!=":
                    return !string.Equals(text, condition.Item3, StringComparison.OrdinalIgnoreCase);
                case "LIKE":
                    var pattern = "^" + Regex.Escape(condition.Item3).Replace("%", ".*").Replace("_", ".") + "$";
                    return text != null && Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                default:
                    throw new ManagementException("Invalid query");
            }
        }

        public ManagementObject Project(WmiInstance instance)
        {
            var properties = _columns == null
                ? instance.Properties.Select(p => new PropertyData(p.Key, p.Value)).ToList()
                : _columns.Select(c =>
                {
                    var name = instance.Properties.FirstOrDefault(p => p.Key.Equals(c, StringComparison.OrdinalIgnoreCase)).Key
                               ?? throw new ManagementException("Invalid query");
                    return new PropertyData(name, instance.Get(name));
                }).ToList();
            return new ManagementObject(instance.ClassName, properties, instance.Source);
        }
    }
}
