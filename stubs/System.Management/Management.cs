// Stand-in for Windows' WMI client (System.Management), for machines without WMI.
// It answers WQL from an XML repository named by the WMI_REPOSITORY environment variable,
// read at each query; see README.md for the file's layout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementScope
    {
        internal readonly string Path;
        public ManagementScope(string path) { Path = path; }
    }

    public class ObjectQuery
    {
        internal readonly string Text;
        public ObjectQuery(string query) { Text = query; }
    }

    public abstract class ManagementOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class EnumerationOptions : ManagementOptions
    {
        public bool ReturnImmediately { get; set; }
        public bool Rewindable { get; set; }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly string ClassName;
        internal readonly Dictionary<string, object> Properties;
        // Null when every property may be read (SELECT * and ASSOCIATORS OF).
        internal HashSet<string> Selected;

        internal ManagementBaseObject(string className, Dictionary<string, object> properties)
        {
            ClassName = className;
            Properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                // Here a property missing from the repository reads as null when it is selected or
                // under SELECT *. WMI instead throws ManagementException "Not found" for a
                // property the class doesn't define.
                if (Selected != null && !propertyName.StartsWith("__", StringComparison.Ordinal) && !Selected.Contains(propertyName))
                    throw new ManagementException("Not found");
                object value;
                return Properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, Dictionary<string, object> properties) : base(className, properties) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }

        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(rows); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementObject> rows;
            private int index = -1;
            internal ManagementObjectEnumerator(List<ManagementObject> rows) { this.rows = rows; }
            public ManagementBaseObject Current { get { return rows[index]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++index < rows.Count; }
            public void Reset() { index = -1; }
            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        /// <summary>
        /// options is ignored here, so Timeout and the enumeration flags have no effect, unlike in
        /// WMI.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Wql.Run(Repository.Load(scope.Path), query.Text));
        }

        public void Dispose() { }
    }

    // The instances of one namespace, read from the repository file.
    internal static class Repository
    {
        public static List<ManagementObject> Load(string scope)
        {
            List<ManagementObject> rows = new List<ManagementObject>();
            string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return rows;
            string name = Regex.Replace(scope, @"^\\\\[^\\]*\\", "");
            foreach (XElement space in XDocument.Load(file).Root.Elements("namespace"))
            {
                // A namespace the repository doesn't hold yields no rows here, and so does an
                // unset or missing WMI_REPOSITORY file; WMI throws a ManagementException for an
                // invalid namespace.
                if (!string.Equals((string)space.Attribute("name"), name, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (XElement instance in space.Elements())
                {
                    Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (XElement property in instance.Elements())
                        properties[property.Name.LocalName] = Value(property);
                    string className = instance.Name.LocalName;
                    properties["__CLASS"] = className;
                    string key = (string)instance.Attribute("key");
                    if (key != null)
                        properties["__RELPATH"] = className + "." + key + "=\"" + Convert.ToString(properties[key], CultureInfo.InvariantCulture).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                    rows.Add(new ManagementObject(className, properties));
                }
            }
            return rows;
        }

        private static object Value(XElement property)
        {
            string type = (string)property.Attribute("type") ?? "string";
            if (!type.EndsWith("[]", StringComparison.Ordinal)) return Scalar(type, property.Value);
            type = type.Substring(0, type.Length - 2);
            List<object> items = property.Elements("item").Select(item => Scalar(type, item.Value)).ToList();
            Array array = Array.CreateInstance(Scalar(type, null).GetType(), items.Count);
            for (int index = 0; index < items.Count; index++) array.SetValue(items[index], index);
            return array;
        }

        // Called with null to learn the boxed type only.
        private static object Scalar(string type, string text)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            switch (type)
            {
                case "string": return text ?? "";
                case "boolean": return text != null && bool.Parse(text.Trim());
                case "uint8": return byte.Parse(text ?? "0", c);
                case "uint16": return ushort.Parse(text ?? "0", c);
                case "uint32": return uint.Parse(text ?? "0", c);
                case "uint64": return ulong.Parse(text ?? "0", c);
                case "sint16": return short.Parse(text ?? "0", c);
                case "sint32": return int.Parse(text ?? "0", c);
                case "sint64": return long.Parse(text ?? "0", c);
                case "real64": return double.Parse(text ?? "0", c);
                default: throw new ManagementException("Invalid type " + type);
            }
        }
    }

    // Evaluates the WQL that the program sends, over the rows of one namespace.
    internal static class Wql
    {
        private sealed class Condition
        {
            public string Property;
            public string Operator;
            public object Literal;
        }

        private static readonly Regex Token = new Regex(@"\s*(?:(?<s>'[^']*'|""[^""]*"")|(?<n>-?\d+(?:\.\d+)?)|(?<o><>|!=|[=<>,*])|(?<w>[A-Za-z_][A-Za-z0-9_]*))");
        private static readonly Regex Path = new Regex(@"^(?:\\\\[^:]*:)?(?<class>\w+)\.(?<key>\w+)=(?:""(?<value>(?:[^""\\]|\\.)*)""|'(?<value>[^']*)')$");

        public static List<ManagementObject> Run(List<ManagementObject> all, string query)
        {
            // Only the AssocClass form of ASSOCIATORS OF is understood here. WMI also accepts
            // ResultClass, Role and other keywords, which here fall through to the SELECT parser
            // and fail as an invalid query.
            Match associators = Regex.Match(query, @"^\s*ASSOCIATORS\s+OF\s+\{(?<path>[^}]*)\}\s+WHERE\s+AssocClass\s*=\s*(?<assoc>\w+)\s*$", RegexOptions.IgnoreCase);
            if (associators.Success) return Associators(all, associators.Groups["path"].Value, associators.Groups["assoc"].Value);

            List<string> tokens = Tokenize(query);
            int at = 0;
            Expect(tokens, ref at, "SELECT");
            HashSet<string> selected = null;
            if (tokens[at] == "*") at++;
            else
            {
                selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                do selected.Add(Identifier(tokens, ref at)); while (at < tokens.Count && tokens[at] == "," && ++at > 0);
            }
            Expect(tokens, ref at, "FROM");
            string className = Identifier(tokens, ref at);
            List<Condition> conditions = new List<Condition>();
            if (at < tokens.Count)
            {
                Expect(tokens, ref at, "WHERE");
                // Conditions can only be joined by AND here; WQL's OR and NOT are rejected as an
                // invalid query.
                do conditions.Add(ParseCondition(tokens, ref at)); while (at < tokens.Count && Is(tokens[at], "AND") && ++at > 0);
            }
            if (at < tokens.Count) throw new ManagementException("Invalid query");

            List<ManagementObject> rows = new List<ManagementObject>();
            foreach (ManagementObject row in all)
            {
                // An unknown class gives an empty result here, where WMI reports an invalid class.
                if (!string.Equals(row.ClassName, className, StringComparison.OrdinalIgnoreCase)) continue;
                if (!conditions.All(condition => Holds(row, condition))) continue;
                row.Selected = selected;
                rows.Add(row);
            }
            return rows;
        }

        // Each instance of the association class that refers to the object yields the objects that
        // its other references name.
        private static List<ManagementObject> Associators(List<ManagementObject> all, string path, string assocClass)
        {
            ManagementObject source = Find(all, path);
            if (source == null) throw new ManagementException("Not found");
            List<ManagementObject> rows = new List<ManagementObject>();
            foreach (ManagementObject link in all.Where(row => string.Equals(row.ClassName, assocClass, StringComparison.OrdinalIgnoreCase)))
            {
                List<ManagementObject> ends = link.Properties.Values.OfType<string>().Select(value => Find(all, value)).Where(end => end != null).ToList();
                if (ends.Contains(source)) rows.AddRange(ends.Where(end => end != source && !rows.Contains(end)));
            }
            return rows;
        }

        private static ManagementObject Find(List<ManagementObject> all, string path)
        {
            Match match = Path.Match(path.Trim());
            if (!match.Success) return null;
            string value = Regex.Replace(match.Groups["value"].Value, @"\\(.)", "$1");
            return all.FirstOrDefault(row => string.Equals(row.ClassName, match.Groups["class"].Value, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Convert.ToString(row[match.Groups["key"].Value], CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase));
        }

        private static List<string> Tokenize(string query)
        {
            List<string> tokens = new List<string>();
            int at = 0;
            while (at < query.Length && query.Substring(at).Trim().Length > 0)
            {
                Match match = Token.Match(query, at);
                if (!match.Success || match.Index != at) throw new ManagementException("Invalid query");
                tokens.Add(match.Value.Trim());
                at += match.Length;
            }
            if (tokens.Count == 0) throw new ManagementException("Invalid query");
            return tokens;
        }

        private static bool Is(string token, string word)
        {
            return string.Equals(token, word, StringComparison.OrdinalIgnoreCase);
        }

        private static void Expect(List<string> tokens, ref int at, string word)
        {
            if (at >= tokens.Count || !Is(tokens[at], word)) throw new ManagementException("Invalid query");
            at++;
        }

        private static string Identifier(List<string> tokens, ref int at)
        {
            if (at >= tokens.Count || !Regex.IsMatch(tokens[at], @"^[A-Za-z_]\w*$")) throw new ManagementException("Invalid query");
            return tokens[at++];
        }

        private static Condition ParseCondition(List<string> tokens, ref int at)
        {
            Condition condition = new Condition { Property = Identifier(tokens, ref at) };
            if (at < tokens.Count && Is(tokens[at], "IS"))
            {
                at++;
                bool not = at < tokens.Count && Is(tokens[at], "NOT") && ++at > 0;
                Expect(tokens, ref at, "NULL");
                condition.Operator = not ? "IS NOT NULL" : "IS NULL";
                return condition;
            }
            if (at + 1 >= tokens.Count) throw new ManagementException("Invalid query");
            string op = tokens[at++];
            if (Is(op, "LIKE")) op = "LIKE";
            else if (op == "!=") op = "<>";
            else if (op != "=" && op != "<>" && op != "<" && op != ">") throw new ManagementException("Invalid query");
            string literal = tokens[at++];
            if (literal[0] == '\'' || literal[0] == '"') condition.Literal = literal.Substring(1, literal.Length - 2);
            else if (Is(literal, "TRUE") || Is(literal, "FALSE")) condition.Literal = Is(literal, "TRUE");
            else if (Regex.IsMatch(literal, @"^-?\d")) condition.Literal = decimal.Parse(literal, CultureInfo.InvariantCulture);
            else throw new ManagementException("Invalid query");
            condition.Operator = op;
            return condition;
        }

        private static bool Holds(ManagementObject row, Condition condition)
        {
            object value;
            row.Properties.TryGetValue(condition.Property, out value);
            if (condition.Operator == "IS NULL") return value == null;
            if (condition.Operator == "IS NOT NULL") return value != null;
            if (value == null) return false;
            if (condition.Operator == "LIKE")
            {
                // LIKE knows only % and _ here; WQL's [ ] character sets are matched literally.
                string pattern = "^" + string.Concat(((string)condition.Literal).Select(ch => ch == '%' ? ".*" : ch == '_' ? "." : Regex.Escape(ch.ToString()))) + "$";
                return Regex.IsMatch(Convert.ToString(value, CultureInfo.InvariantCulture), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            int order;
            if (condition.Literal is string) order = string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), (string)condition.Literal, StringComparison.OrdinalIgnoreCase);
            else if (condition.Literal is bool) order = Convert.ToBoolean(value).CompareTo((bool)condition.Literal);
            else order = Convert.ToDecimal(value, CultureInfo.InvariantCulture).CompareTo((decimal)condition.Literal);
            switch (condition.Operator)
            {
                case "=": return order == 0;
                case "<>": return order != 0;
                case "<": return order < 0;
                default: return order > 0;
            }
        }
    }
}
