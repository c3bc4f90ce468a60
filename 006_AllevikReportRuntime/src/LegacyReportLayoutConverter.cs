/*
 * Reads the text of InitializeComponent statement by statement and replays it on a real
 * XtraReport, which is then saved as XML. ConvertLayout splits the body with Statements and hands
 * each statement to Run. Run either adds items to a collection or assigns a field or property,
 * using Path to walk member chains and Value to turn literals, references and "new" expressions
 * into objects. All of them share one dictionary: "this" maps to the report, and every other key
 * is a field name that Run fills in when it sees an assignment. Statements run in source order, so
 * a field must be assigned before any Add or property statement that uses it.
 */
using DevExpress.XtraReports.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Allevik.ReportRuntime
{
    /// <summary>
    /// Turns a legacy code layout (a "/// &lt;XRTypeInfo&gt;" header followed by the report class whose
    /// InitializeComponent builds the bands and controls) into an XML layout. The statements are read,
    /// not compiled: object creation, property assignment and AddRange/Add calls.
    /// </summary>
    public static class LegacyReportLayoutConverter
    {
        public static byte[] ConvertLayout(byte[] layout)
        {
            // A null layout becomes empty text and fails the header check below. The BOM and
            // leading whitespace are trimmed first so that a file saved with a BOM still matches
            // the header.
            string code = Encoding.UTF8.GetString(layout ?? new byte[0]).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (!code.StartsWith("/// <XRTypeInfo>", StringComparison.Ordinal)) throw new ArgumentException("Eski rapor dizaynı tanınmadı.");
            // The body starts just after this opening brace. Statements stops at the first
            // unmatched closing brace, so code after InitializeComponent is never run.
            Match start = Regex.Match(code, @"void\s+InitializeComponent\s*\(\s*\)\s*\{");
            if (!start.Success) throw new ArgumentException("Eski rapor dizaynında InitializeComponent bulunamadı.");
            // The report name comes from the first "class Name" anywhere in the text.
            var report = new XtraReport { Name = Regex.Match(code, @"class\s+(\w+)").Groups[1].Value };
            var objects = new Dictionary<string, object> { { "this", report } };
            // The designer heads each control's statements with "// name" comment lines.
            string body = Regex.Replace(code.Substring(start.Index + start.Length), @"^[ \t]*//.*$", "", RegexOptions.Multiline);
            foreach (string statement in Statements(body, 0)) Run(statement.Trim(), objects);
            using (var output = new MemoryStream()) { report.SaveLayoutToXml(output); return output.ToArray(); }
        }

        // Statements end at ';' outside strings, parentheses and braces; the body ends at its closing brace.
        private static IEnumerable<string> Statements(string code, int at)
        {
            // depth counts open parentheses and braces, so the ';' inside "this.a.Add(new X() {
            // });" is not a split point. Text after the last ';' is never returned.
            int depth = 0, begin = at;
            for (int i = at; i < code.Length; i++)
            {
                char c = code[i];
                // A backslash skips the next character, so an escaped quote does not close the
                // string.
                if (c == '"') { for (i++; i < code.Length && code[i] != '"'; i++) if (code[i] == '\\') i++; }
                else if (c == '(' || c == '{') depth++;
                else if (c == ')' || c == '}') { if (depth == 0) yield break; depth--; }
                else if (c == ';' && depth == 0) { yield return code.Substring(begin, i - begin); begin = i + 1; }
            }
        }

        private static void Run(string statement, Dictionary<string, object> objects)
        {
            // For example, "this.Detail.Controls.AddRange(new XRControl[] { this.label1 })" gives
            // the path ".Detail.Controls" and the argument text "new XRControl[] { this.label1 }".
            Match call = Regex.Match(statement, @"^this((?:\.\w+)*)\.(AddRange|Add)\s*\((.*)\)$", RegexOptions.Singleline);
            if (call.Success)
            {
                object target = Path(objects, "this" + call.Groups[1].Value, out _);
                // Removing the array wrapper lets AddRange arrays and single Add arguments both
                // become one comma-separated list.
                string items = Regex.Replace(call.Groups[3].Value.Trim(), @"^new\s+[\w.]+\s*\[\s*\]\s*\{(.*)\}$", "$1", RegexOptions.Singleline);
                // Targets that are not an IList are ignored. Items that resolve to null, such as
                // unknown fields, are dropped.
                if (target is IList list) foreach (object item in Split(items).Select(i => Value(i, objects, null)).Where(i => i != null)) list.Add(item);
                return;
            }
            Match assign = Regex.Match(statement, @"^this((?:\.\w+)+)\s*=\s*(.*)$", RegexOptions.Singleline);
            if (!assign.Success) return;
            string path = assign.Groups[1].Value.Substring(1);
            int dot = path.LastIndexOf('.');
            // A path without a dot, such as "label1", is a member of the report class itself.
            object owner = dot < 0 ? objects["this"] : Path(objects, "this." + path.Substring(0, dot), out _);
            string name = path.Substring(dot + 1);
            // The designer's LocationFloat is looked up as LocationF.
            PropertyInfo property = owner?.GetType().GetProperty(name == "LocationFloat" ? "LocationF" : name);
            // A field of the class holds a created object; properties the stand-in does not model
            // (fonts, borders, margins ...) are skipped.
            if (dot < 0 && (property == null || assign.Groups[2].Value.TrimStart().StartsWith("new ", StringComparison.Ordinal))) { objects[path] = Value(assign.Groups[2].Value, objects, null); if (objects[path] is XRControl control) control.Name = path; return; }
            // Unknown and read-only properties are skipped.
            if (property == null || !property.CanWrite) return;
            object value = Value(assign.Groups[2].Value, objects, property.PropertyType);
            // The value is set only when its runtime type fits the property type, so an unresolved
            // or mismatched value leaves the property unchanged.
            if (value != null && property.PropertyType.IsInstanceOfType(value)) property.SetValue(owner, value);
        }

        /// <summary>
        /// parts[0] is "this". The first segment is looked up in the field table before reflection
        /// is used. In "this.Detail.Controls", Detail comes from the table and Controls is read by
        /// property. A null at any step makes the result null.
        /// </summary>
        private static object Path(Dictionary<string, object> objects, string path, out string last)
        {
            string[] parts = path.Split('.');
            object value = objects["this"];
            last = parts[parts.Length - 1];
            for (int i = 1; i < parts.Length && value != null; i++)
                value = i == 1 && objects.ContainsKey(parts[1]) ? objects[parts[1]] : value.GetType().GetProperty(parts[i])?.GetValue(value);
            return value;
        }

        /// <summary>
        /// Commas split the text only outside strings, parentheses and braces. A blank trailing
        /// part is dropped, so "a, b" gives two parts and "" gives none.
        /// </summary>
        private static List<string> Split(string text)
        {
            var parts = new List<string>(); int depth = 0, begin = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"') { for (i++; i < text.Length && text[i] != '"'; i++) if (text[i] == '\\') i++; }
                else if (c == '(' || c == '{') depth++;
                else if (c == ')' || c == '}') depth--;
                else if (c == ',' && depth == 0) { parts.Add(text.Substring(begin, i - begin)); begin = i + 1; }
            }
            if (text.Substring(begin).Trim().Length > 0) parts.Add(text.Substring(begin));
            return parts.Select(p => p.Trim()).ToList();
        }

        /// <summary>
        /// When type is null, numbers stay decimal. Callers convert them later.
        /// </summary>
        private static object Value(string text, Dictionary<string, object> objects, Type type)
        {
            text = text.Trim();
            // A reference resolves only to a field created earlier. Anything else gives null.
            if (text.StartsWith("this.", StringComparison.Ordinal)) return objects.TryGetValue(text.Substring(5), out object item) ? item : null;
            if (text == "null") return null;
            if (text == "true" || text == "false") return text == "true";
            if (text.StartsWith("\"", StringComparison.Ordinal)) return Regex.Unescape(text.Substring(1, text.Length - 2));
            if (text.StartsWith("@\"", StringComparison.Ordinal)) return text.Substring(2, text.Length - 3).Replace("\"\"", "\"");
            // For example, "12.5F" loses its suffix, parses as 12.5m and becomes 12.5f when type
            // is float.
            Match number = Regex.Match(text, @"^-?\d+(\.\d+)?[FfDdMm]?$");
            if (number.Success)
            {
                decimal value = decimal.Parse(text.TrimEnd('F', 'f', 'D', 'd', 'M', 'm'), CultureInfo.InvariantCulture);
                return type == null ? value : Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
            }
            Match create = Regex.Match(text, @"^new\s+([\w.]+)\s*\((.*)\)$", RegexOptions.Singleline);
            if (create.Success)
            {
                // Arguments are evaluated without a target type and converted per parameter below.
                object[] arguments = Split(create.Groups[2].Value).Select(a => Value(a, objects, null)).ToArray();
                string name = create.Groups[1].Value.Substring(create.Groups[1].Value.LastIndexOf('.') + 1);
                if (name == "SizeF") return new SizeF(Convert.ToSingle(arguments[0]), Convert.ToSingle(arguments[1]));
                if (name == "PointF" || name == "PointFloat") return new PointF(Convert.ToSingle(arguments[0]), Convert.ToSingle(arguments[1]));
                // Other types are found by simple name among the public DevExpress.XtraReports
                // types of XtraReport's assembly, taking the first match.
                Type created = typeof(XtraReport).Assembly.GetTypes().FirstOrDefault(t => t.IsPublic && t.Name == name && t.Namespace.StartsWith("DevExpress.XtraReports", StringComparison.Ordinal));
                if (created == null) return null;
                // The constructor is chosen only by its parameter count.
                ConstructorInfo constructor = created.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == arguments.Length);
                if (constructor == null) return null;
                return constructor.Invoke(constructor.GetParameters().Select((p, i) => arguments[i] == null || p.ParameterType.IsInstanceOfType(arguments[i]) ? arguments[i] : Convert.ChangeType(arguments[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
            }
            // The member name after the last dot is used. An undefined name falls back to the
            // enum's zero value.
            if (type != null && type.IsEnum) { string member = text.Substring(text.LastIndexOf('.') + 1); return Enum.IsDefined(type, member) ? Enum.Parse(type, member) : Activator.CreateInstance(type); }
            // Casts, method calls and any other expressions give null, so the caller skips them.
            return null;
        }
    }
}
