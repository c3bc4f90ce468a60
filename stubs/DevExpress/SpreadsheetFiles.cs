// Stand-in for DevExpress.Spreadsheet's file formats (DevExpress is not served by any registry):
// xlsx as minimal OpenXML in a zip, xls as BIFF8 records in a compound file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace DevExpress.Spreadsheet
{
    internal static class SpreadsheetFiles
    {
        private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace Pkg = "http://schemas.openxmlformats.org/package/2006/relationships";

        internal static string Reference(int row, int column)
        {
            string name = "";
            for (int c = column + 1; c > 0; c = (c - 1) / 26) name = (char)('A' + (c - 1) % 26) + name;
            return name + (row + 1);
        }

        private static (int Row, int Column) Parse(string reference)
        {
            int column = 0, i = 0;
            for (; i < reference.Length && char.IsLetter(reference[i]); i++) column = column * 26 + char.ToUpperInvariant(reference[i]) - 'A' + 1;
            return (int.Parse(reference.Substring(i), CultureInfo.InvariantCulture) - 1, column - 1);
        }

        // Built-in number formats: 14 short date, 22 date and time; 14 to 17 and 22 read back as dates.
        private static int DateFormat(object value) => value is DateTime date ? (date.TimeOfDay == TimeSpan.Zero ? 14 : 22) : 0;
        private static object Dated(object value, int format) => value is double number && (format >= 14 && format <= 17 || format == 22) ? DateTime.FromOADate(number) : value;

        private static bool IsNumber(object value) => value is decimal || value is double || value is float || value is int || value is long || value is short || value is byte;

        internal static void WriteXlsx(Workbook workbook, Stream stream)
        {
            var styles = new List<CellStyle> { new CellStyle() };
            var index = new Dictionary<string, int> { { styles[0].Key, 0 } };
            int Style(CellStyle style, object value)
            {
                if (DateFormat(value) != 0) { style = style.Copy(); style.NumberFormat = DateFormat(value); }
                if (!index.TryGetValue(style.Key, out int i)) { index[style.Key] = i = styles.Count; styles.Add(style); }
                return i;
            }
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                void Put(string name, XElement root)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(writer);
                }
                XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types";
                var sheets = workbook.Worksheets.ToList();
                for (int s = 0; s < sheets.Count; s++)
                {
                    Worksheet sheet = sheets[s];
                    var rows = sheet.Data.Keys.Select(k => k.Row).Concat(sheet.Heights.Keys).Distinct().OrderBy(r => r).Select(r => new XElement(Main + "row", new XAttribute("r", r + 1),
                        sheet.Heights.TryGetValue(r, out float height) ? new object[] { new XAttribute("ht", height.ToString(CultureInfo.InvariantCulture)), new XAttribute("customHeight", 1) } : null,
                        sheet.Data.Where(d => d.Key.Row == r).OrderBy(d => d.Key.Column).Select(d => Cell(Reference(r, d.Key.Column), d.Value.Value, Style(d.Value.Style, d.Value.Value)))));
                    Put("xl/worksheets/sheet" + (s + 1) + ".xml", new XElement(Main + "worksheet", new XElement(Main + "sheetData", rows),
                        sheet.Merges.Count == 0 ? null : new XElement(Main + "mergeCells", new XAttribute("count", sheet.Merges.Count),
                            sheet.Merges.Select(m => new XElement(Main + "mergeCell", new XAttribute("ref", Reference(m.Top, m.Left) + ":" + Reference(m.Bottom, m.Right)))))));
                }
                Put("xl/styles.xml", Styles(styles));
                Put("xl/workbook.xml", new XElement(Main + "workbook", new XAttribute(XNamespace.Xmlns + "r", Rel), new XElement(Main + "sheets",
                    sheets.Select((sheet, i) => new XElement(Main + "sheet", new XAttribute("name", sheet.Name), new XAttribute("sheetId", i + 1), new XAttribute(Rel + "id", "rId" + (i + 1)))))));
                Put("xl/_rels/workbook.xml.rels", new XElement(Pkg + "Relationships",
                    sheets.Select((sheet, i) => Relationship("rId" + (i + 1), "worksheet", "worksheets/sheet" + (i + 1) + ".xml")),
                    Relationship("rIdStyles", "styles", "styles.xml")));
                Put("_rels/.rels", new XElement(Pkg + "Relationships", Relationship("rId1", "officeDocument", "xl/workbook.xml")));
                Put("[Content_Types].xml", new XElement(types + "Types",
                    new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                    new XElement(types + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                    new XElement(types + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")),
                    sheets.Select((sheet, i) => new XElement(types + "Override", new XAttribute("PartName", "/xl/worksheets/sheet" + (i + 1) + ".xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")))));
            }
        }

        private static XElement Relationship(string id, string type, string target) =>
            new XElement(Pkg + "Relationship", new XAttribute("Id", id), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/" + type), new XAttribute("Target", target));

        private static XElement Cell(string reference, object value, int style)
        {
            var cell = new XElement(Main + "c", new XAttribute("r", reference), style == 0 ? null : new XAttribute("s", style));
            if (value == null) return cell;
            if (value is DateTime date) value = date.ToOADate();
            if (value is bool flag) cell.Add(new XAttribute("t", "b"), new XElement(Main + "v", flag ? 1 : 0));
            else if (IsNumber(value)) cell.Add(new XElement(Main + "v", Convert.ToString(value, CultureInfo.InvariantCulture)));
            else cell.Add(new XAttribute("t", "inlineStr"), new XElement(Main + "is", new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), Convert.ToString(value, CultureInfo.CurrentCulture))));
            return cell;
        }

        private static string Argb(Color color) => color.ToArgb().ToString("X8");

        private static XElement Styles(List<CellStyle> styles)
        {
            XElement Font(CellStyle s) => new XElement(Main + "font", s.Bold ? new XElement(Main + "b") : null, s.Italic ? new XElement(Main + "i") : null,
                new XElement(Main + "sz", new XAttribute("val", (s.FontSize == 0 ? 11 : s.FontSize).ToString(CultureInfo.InvariantCulture))),
                s.FontColor.IsEmpty ? null : new XElement(Main + "color", new XAttribute("rgb", Argb(s.FontColor))),
                new XElement(Main + "name", new XAttribute("val", s.FontName ?? "Calibri")));
            XElement Fill(CellStyle s) => new XElement(Main + "fill", s.Fill.IsEmpty ? new XElement(Main + "patternFill", new XAttribute("patternType", "none"))
                : new XElement(Main + "patternFill", new XAttribute("patternType", "solid"), new XElement(Main + "fgColor", new XAttribute("rgb", Argb(s.Fill)))));
            XElement Border(CellStyle s) => new XElement(Main + "border", new XElement(Main + "left"), new XElement(Main + "right"),
                s.TopBorder ? new XElement(Main + "top", new XAttribute("style", "thin"), s.TopBorderColor.IsEmpty ? null : new XElement(Main + "color", new XAttribute("rgb", Argb(s.TopBorderColor)))) : new XElement(Main + "top"),
                new XElement(Main + "bottom"), new XElement(Main + "diagonal"));
            // Fill ids 0 and 1 are reserved (none, gray125); each style gets its own font, fill and border entry.
            return new XElement(Main + "styleSheet",
                new XElement(Main + "fonts", new XAttribute("count", styles.Count), styles.Select(Font)),
                new XElement(Main + "fills", new XAttribute("count", styles.Count + 2), new XElement(Main + "fill", new XElement(Main + "patternFill", new XAttribute("patternType", "none"))),
                    new XElement(Main + "fill", new XElement(Main + "patternFill", new XAttribute("patternType", "gray125"))), styles.Select(Fill)),
                new XElement(Main + "borders", new XAttribute("count", styles.Count), styles.Select(Border)),
                new XElement(Main + "cellStyleXfs", new XAttribute("count", 1), new XElement(Main + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
                new XElement(Main + "cellXfs", new XAttribute("count", styles.Count), styles.Select((s, i) => new XElement(Main + "xf", new XAttribute("numFmtId", s.NumberFormat), new XAttribute("fontId", i),
                    new XAttribute("fillId", i + 2), new XAttribute("borderId", i), new XAttribute("xfId", 0), new XAttribute("applyNumberFormat", 1), new XAttribute("applyFont", 1), new XAttribute("applyFill", 1), new XAttribute("applyBorder", 1), new XAttribute("applyAlignment", 1),
                    new XElement(Main + "alignment", new XAttribute("horizontal", s.Horizontal.ToString().ToLowerInvariant()), new XAttribute("vertical", s.Vertical.ToString().ToLowerInvariant()), new XAttribute("wrapText", s.Wrap ? 1 : 0))))),
                new XElement(Main + "cellStyles", new XAttribute("count", 1), new XElement(Main + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0))));
        }

        /// <summary>
        /// Only cell values, custom row heights and merges are read. Fonts, fills, borders,
        /// alignment and number formats are left at their defaults, whereas DevExpress loads a
        /// workbook's formatting as well.
        /// </summary>
        internal static void ReadXlsx(Workbook workbook, Stream stream)
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                XDocument Load(string name) { ZipArchiveEntry entry = zip.GetEntry(name); if (entry == null) return null; using (Stream s = entry.Open()) return XDocument.Load(s); }
                XDocument book = Load("xl/workbook.xml") ?? throw new ArgumentException("The workbook part is missing.");
                var targets = Load("xl/_rels/workbook.xml.rels")?.Root.Elements(Pkg + "Relationship").ToDictionary(r => (string)r.Attribute("Id"), r => (string)r.Attribute("Target")) ?? new Dictionary<string, string>();
                var formats = Load("xl/styles.xml")?.Root.Element(Main + "cellXfs")?.Elements(Main + "xf").Select(x => (int?)x.Attribute("numFmtId") ?? 0).ToList() ?? new List<int>();
                var shared = Load("xl/sharedStrings.xml")?.Root.Elements(Main + "si").Select(si => string.Concat(si.Descendants(Main + "t").Select(t => t.Value))).ToList() ?? new List<string>();
                foreach (XElement item in book.Root.Descendants(Main + "sheet"))
                {
                    Worksheet sheet = workbook.Worksheets.Add((string)item.Attribute("name"));
                    string target = targets.TryGetValue((string)item.Attribute(Rel + "id") ?? "", out string t) ? t.TrimStart('/') : null;
                    XDocument part = target == null ? null : Load(target.StartsWith("xl/") ? target : "xl/" + target);
                    if (part == null) continue;
                    foreach (XElement row in part.Root.Descendants(Main + "row"))
                        if ((string)row.Attribute("customHeight") == "1" && row.Attribute("ht") != null)
                            sheet.Heights[(int)row.Attribute("r") - 1] = float.Parse((string)row.Attribute("ht"), CultureInfo.InvariantCulture);
                    foreach (XElement c in part.Root.Descendants(Main + "c"))
                    {
                        var at = Parse((string)c.Attribute("r"));
                        // A formula cell keeps only the cached result in its v element. DevExpress
                        // keeps the formula itself.
                        string type = (string)c.Attribute("t"), v = (string)c.Element(Main + "v");
                        object value = type == "inlineStr" ? string.Concat(c.Descendants(Main + "t").Select(x => x.Value))
                            : v == null ? null : type == "s" ? shared[int.Parse(v, CultureInfo.InvariantCulture)] : type == "b" ? (object)(v == "1")
                            : type == "str" || type == "e" ? v : Dated(double.Parse(v, CultureInfo.InvariantCulture), formats.ElementAtOrDefault((int?)c.Attribute("s") ?? 0));
                        if (value != null) sheet.At(at.Row, at.Column).Value = value;
                    }
                    foreach (XElement merge in part.Root.Descendants(Main + "mergeCell"))
                    {
                        string[] ends = ((string)merge.Attribute("ref")).Split(':');
                        var a = Parse(ends[0]); var b = Parse(ends[ends.Length - 1]);
                        sheet.Merges.Add((a.Column, a.Row, b.Column, b.Row));
                    }
                }
            }
        }

        // BIFF8 records written: BOF, CODEPAGE, WINDOW1, FONT, XF, STYLE, BOUNDSHEET and EOF in the
        // globals; BOF, DIMENSIONS, ROW heights, NUMBER/LABEL/BOOLERR cells, WINDOW2, MERGEDCELLS
        // and EOF per sheet. Cell styles are not kept in xls, but dates take a date format.
        internal static void WriteXls(Workbook workbook, Stream stream)
        {
            var sheets = workbook.Worksheets.ToList();
            var globals = new MemoryStream();
            Record(globals, 0x0809, Bof(0x0005));
            Record(globals, 0x0042, U16(1200));
            Record(globals, 0x003D, U16(0x0168), U16(0x001E), U16(0x3A5C), U16(0x2328), U16(0x0038), U16(0), U16(0), U16(1), U16(0x0258));
            for (int i = 0; i < 5; i++) Record(globals, 0x0031, U16(200), U16(0), U16(0x7FFF), U16(400), U16(0), new byte[] { 0, 0, 0, 0 }, XlString("Arial", false));
            for (int i = 0; i < 16; i++) Record(globals, 0x00E0, U16(0), U16(0), U16(0xFFF5), U16(0x0020), U16(0xF400), new byte[8], U16(0x20C0));
            Record(globals, 0x00E0, U16(0), U16(0), U16(0x0001), U16(0x0020), U16(0), new byte[8], U16(0x20C0));
            // Cell formats 17 and 18: the date formats 14 and 22 (fAtrNum set).
            foreach (ushort format in new ushort[] { 14, 22 }) Record(globals, 0x00E0, U16(0), U16(format), U16(0x0001), U16(0x0020), U16(0x0400), new byte[8], U16(0x20C0));
            Record(globals, 0x0293, U16(0x8000), new byte[] { 0x00, 0xFF });
            var names = sheets.Select(s => XlString(s.Name.Length > 31 ? s.Name.Substring(0, 31) : s.Name, false)).ToList();
            long sheetStart = globals.Length + names.Sum(n => 4 + 6 + n.Length) + 4;
            var bodies = sheets.Select(SheetRecords).ToList();
            for (int i = 0; i < sheets.Count; i++) { Record(globals, 0x0085, U32((uint)sheetStart), new byte[] { 0, 0 }, names[i]); sheetStart += bodies[i].Length; }
            Record(globals, 0x000A);
            foreach (byte[] body in bodies) globals.Write(body, 0, body.Length);
            WriteCompound(globals.ToArray(), stream);
        }

        private static byte[] SheetRecords(Worksheet sheet)
        {
            var output = new MemoryStream();
            Record(output, 0x0809, Bof(0x0010));
            var keys = sheet.Data.Where(d => d.Value.Value != null).Select(d => d.Key).ToList();
            int rows = keys.Count == 0 ? 0 : keys.Max(k => k.Row) + 1, columns = keys.Count == 0 ? 0 : keys.Max(k => k.Column) + 1;
            if (rows > 65536 || columns > 256) throw new InvalidOperationException("The sheet exceeds the xls limits.");
            Record(output, 0x0200, U32(0), U32((uint)rows), U16(0), U16((ushort)columns), U16(0));
            foreach (var height in sheet.Heights.Where(h => h.Key < 65536).OrderBy(h => h.Key))
                Record(output, 0x0208, U16((ushort)height.Key), U16(0), U16((ushort)Math.Max(1, columns)), U16((ushort)Math.Min(8190, height.Value * 20)), U16(0), U16(0), U32(0x000F0140));
            foreach (var key in keys.OrderBy(k => k.Row).ThenBy(k => k.Column))
            {
                // Text is cut to 255 characters here. xls cells hold up to 32767 characters, and
                // DevExpress keeps the full text.
                object value = sheet.Data[key].Value;
                byte[] at = Concat(U16((ushort)key.Row), U16((ushort)key.Column), U16((ushort)(DateFormat(value) == 0 ? 16 : DateFormat(value) == 14 ? 17 : 18)));
                if (value is DateTime date) value = date.ToOADate();
                if (value is bool flag) Record(output, 0x0205, at, new byte[] { (byte)(flag ? 1 : 0), 0 });
                else if (IsNumber(value)) Record(output, 0x0203, at, BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                else { string text = Convert.ToString(value, CultureInfo.CurrentCulture); Record(output, 0x0204, at, XlString(text.Length > 255 ? text.Substring(0, 255) : text, true)); }
            }
            Record(output, 0x023E, U16(0x06B6), U16(0), U16(0), U32(64), U16(0), U16(0), U32(0));
            if (sheet.Merges.Count > 0)
                Record(output, 0x00E5, U16((ushort)sheet.Merges.Count), Concat(sheet.Merges.Select(m => Concat(U16((ushort)m.Top), U16((ushort)m.Bottom), U16((ushort)m.Left), U16((ushort)m.Right))).ToArray()));
            Record(output, 0x000A);
            return output.ToArray();
        }

        private static byte[] Bof(ushort type) => Concat(U16(0x0600), U16(type), U16(0x0DBB), U16(0x07CC), U32(0), U32(0x0006));
        private static byte[] U16(ushort value) => BitConverter.GetBytes(value);
        private static byte[] U32(uint value) => BitConverter.GetBytes(value);
        private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        /// <summary>Unicode string: 16-bit length for cells (long), 8-bit for names; UTF-16 characters.</summary>
        private static byte[] XlString(string text, bool longLength) =>
            Concat(longLength ? U16((ushort)text.Length) : new[] { (byte)text.Length }, new byte[] { 1 }, Encoding.Unicode.GetBytes(text));

        private static void Record(Stream output, ushort type, params byte[][] parts)
        {
            byte[] data = Concat(parts);
            output.Write(U16(type), 0, 2); output.Write(U16((ushort)data.Length), 0, 2); output.Write(data, 0, data.Length);
        }

        /// <summary>A version 3 compound file holding one "Workbook" stream, padded past the 4096-byte
        /// mini-stream cutoff so that it lives in regular 512-byte sectors.</summary>
        private static void WriteCompound(byte[] workbook, Stream stream)
        {
            int size = Math.Max(workbook.Length, 4096);
            int dataSectors = (size + 511) / 512, fatSectors = 1;
            while (fatSectors * 128 < dataSectors + 1 + fatSectors) fatSectors++;
            if (fatSectors > 109) throw new InvalidOperationException("The workbook is too large for xls.");
            var fat = new List<int>();
            for (int i = 0; i < dataSectors; i++) fat.Add(i == dataSectors - 1 ? -2 : i + 1);
            fat.Add(-2);
            for (int i = 0; i < fatSectors; i++) fat.Add(-3);
            while (fat.Count % 128 != 0) fat.Add(-1);
            var output = new BinaryWriter(stream, Encoding.Unicode, true);
            output.Write(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }); output.Write(new byte[16]);
            output.Write((ushort)0x003E); output.Write((ushort)3); output.Write((ushort)0xFFFE); output.Write((ushort)9); output.Write((ushort)6); output.Write(new byte[6]);
            output.Write(0); output.Write(fatSectors); output.Write(dataSectors); output.Write(0); output.Write(4096); output.Write(-2); output.Write(0); output.Write(-2); output.Write(0);
            for (int i = 0; i < 109; i++) output.Write(i < fatSectors ? dataSectors + 1 + i : -1);
            output.Write(workbook); output.Write(new byte[dataSectors * 512 - workbook.Length]);
            void Entry(string name, byte type, int child, int start, int length)
            {
                byte[] text = Encoding.Unicode.GetBytes(name);
                output.Write(text); output.Write(new byte[64 - text.Length]); output.Write((ushort)(name.Length == 0 ? 0 : text.Length + 2));
                output.Write(type); output.Write((byte)1); output.Write(-1); output.Write(-1); output.Write(child);
                output.Write(new byte[16 + 4 + 16]); output.Write(start); output.Write(length); output.Write(0);
            }
            Entry("Root Entry", 5, 1, -2, 0);
            Entry("Workbook", 2, -1, 0, size);
            Entry("", 0, -1, 0, 0); Entry("", 0, -1, 0, 0);
            foreach (int next in fat) output.Write(next);
            output.Flush();
        }

        /// <summary>
        /// As with xlsx, only values, row heights and merges come back. Cell styles are dropped,
        /// unlike DevExpress, which loads them.
        /// </summary>
        internal static void ReadXls(Workbook workbook, Stream stream)
        {
            byte[] data; using (var copy = new MemoryStream()) { stream.CopyTo(copy); data = copy.ToArray(); }
            if (data.Length < 512 || BitConverter.ToUInt32(data, 0) != 0xE011CFD0) throw new ArgumentException("The stream is not an xls workbook.");
            int sector = 1 << BitConverter.ToUInt16(data, 30), fatCount = BitConverter.ToInt32(data, 44), directory = BitConverter.ToInt32(data, 48);
            int miniCutoff = BitConverter.ToInt32(data, 56), miniFatStart = BitConverter.ToInt32(data, 60);
            int Offset(int id) => (id + 1) * sector;
            var fat = new List<int>();
            for (int i = 0; i < Math.Min(fatCount, 109); i++) { int at = Offset(BitConverter.ToInt32(data, 76 + 4 * i)); for (int j = 0; j < sector / 4; j++) fat.Add(BitConverter.ToInt32(data, at + 4 * j)); }
            byte[] Chain(int start, List<int> table, Func<int, int> offset, int unit)
            {
                var output = new MemoryStream();
                for (int id = start, guard = 0; id >= 0 && id < table.Count && guard < table.Count; id = table[id], guard++)
                    output.Write(data, offset(id), Math.Min(unit, data.Length - offset(id)));
                return output.ToArray();
            }
            byte[] dir = Chain(directory, fat, Offset, sector);
            byte[] root = null; byte[] book = null;
            for (int at = 0; at + 128 <= dir.Length; at += 128)
            {
                int nameLength = BitConverter.ToUInt16(dir, at + 64);
                string name = nameLength < 2 ? "" : Encoding.Unicode.GetString(dir, at, Math.Min(64, nameLength) - 2);
                int start = BitConverter.ToInt32(dir, at + 116), length = BitConverter.ToInt32(dir, at + 120);
                if (dir[at + 66] == 5) root = Chain(start, fat, Offset, sector);
                else if (name == "Workbook" || name == "Book")
                {
                    if (length >= miniCutoff) { book = Chain(start, fat, Offset, sector); }
                    else
                    {
                        // Small streams live in 64-byte pieces of the root entry's mini stream.
                        byte[] miniFatBytes = Chain(miniFatStart, fat, Offset, sector);
                        var miniFat = Enumerable.Range(0, miniFatBytes.Length / 4).Select(i => BitConverter.ToInt32(miniFatBytes, 4 * i)).ToList();
                        var output = new MemoryStream();
                        for (int id = start, guard = 0; id >= 0 && id < miniFat.Count && guard < miniFat.Count; id = miniFat[id], guard++) output.Write(root, id * 64, Math.Min(64, root.Length - id * 64));
                        book = output.ToArray();
                    }
                    book = book.Take(length).ToArray();
                }
            }
            if (book == null) throw new ArgumentException("The xls file has no workbook stream.");
            var strings = new List<string>(); var formats = new List<int>();
            Worksheet sheet = null; var sheets = new List<(long Offset, string Name)>();
            for (int at = 0; at + 4 <= book.Length;)
            {
                int type = BitConverter.ToUInt16(book, at), length = BitConverter.ToUInt16(book, at + 2), body = at + 4;
                if (type == 0x0809 && sheets.Any(s => s.Offset == at)) sheet = workbook.Worksheets.Add(sheets.First(s => s.Offset == at).Name);
                else if (type == 0x0085) { int n = book[body + 6]; sheets.Add((BitConverter.ToUInt32(book, body), XlText(book, body + 7, n, out _))); }
                else if (type == 0x00E0) formats.Add(BitConverter.ToUInt16(book, body + 2));
                else if (type == 0x00FC) { int count = BitConverter.ToInt32(book, body + 4), p = body + 8; for (int i = 0; i < count && p < body + length; i++) { strings.Add(XlText(book, p + 2, BitConverter.ToUInt16(book, p), out int used)); p += 2 + used; } }
                else if (sheet != null)
                {
                    int row = length >= 4 ? BitConverter.ToUInt16(book, body) : 0, column = length >= 4 ? BitConverter.ToUInt16(book, body + 2) : 0;
                    int Format(int offset) => formats.ElementAtOrDefault(BitConverter.ToUInt16(book, offset));
                    if (type == 0x0203) sheet.At(row, column).Value = Dated(BitConverter.ToDouble(book, body + 6), Format(body + 4));
                    else if (type == 0x0204) sheet.At(row, column).Value = XlText(book, body + 8, BitConverter.ToUInt16(book, body + 6), out _);
                    else if (type == 0x00FD) sheet.At(row, column).Value = strings[BitConverter.ToInt32(book, body + 6)];
                    else if (type == 0x027E) sheet.At(row, column).Value = Dated(Rk(BitConverter.ToUInt32(book, body + 6)), Format(body + 4));
                    else if (type == 0x00BD) for (int i = 0; i < (length - 6) / 6; i++) sheet.At(row, column + i).Value = Dated(Rk(BitConverter.ToUInt32(book, body + 6 + 6 * i)), Format(body + 4 + 6 * i));
                    else if (type == 0x0205 && book[body + 7] == 0) sheet.At(row, column).Value = book[body + 6] != 0;
                    else if (type == 0x0208 && (BitConverter.ToUInt32(book, body + 12) & 0x40) != 0) sheet.Heights[row] = (BitConverter.ToUInt16(book, body + 6) & 0x7FFF) / 20f;
                    else if (type == 0x00E5) for (int i = 0, p = body + 2; i < BitConverter.ToUInt16(book, body); i++, p += 8)
                        sheet.Merges.Add((BitConverter.ToUInt16(book, p + 4), BitConverter.ToUInt16(book, p), BitConverter.ToUInt16(book, p + 6), BitConverter.ToUInt16(book, p + 2)));
                    else if (type == 0x000A) sheet = null;
                }
                at = body + length;
            }
        }

        private static double Rk(uint rk)
        {
            double value = (rk & 2) != 0 ? (int)rk >> 2 : BitConverter.Int64BitsToDouble((long)(rk & 0xFFFFFFFC) << 32);
            return (rk & 1) != 0 ? value / 100 : value;
        }

        private static string XlText(byte[] data, int at, int count, out int used)
        {
            // Flags: bit 0 = UTF-16; bit 3 = rich text runs; bit 2 = extended data (skipped sizes).
            byte flags = data[at]; int p = at + 1, runs = 0, extended = 0;
            if ((flags & 8) != 0) { runs = BitConverter.ToUInt16(data, p); p += 2; }
            if ((flags & 4) != 0) { extended = BitConverter.ToInt32(data, p); p += 4; }
            int bytes = (flags & 1) != 0 ? count * 2 : count;
            string text = (flags & 1) != 0 ? Encoding.Unicode.GetString(data, p, Math.Min(bytes, data.Length - p)) : Encoding.GetEncoding("iso-8859-1").GetString(data, p, Math.Min(bytes, data.Length - p));
            used = p - at + bytes + runs * 4 + extended;
            return text;
        }
    }
}
