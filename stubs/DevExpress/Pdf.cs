// Stand-in for DevExpress.Pdf (PdfDocumentProcessor; DevExpress is not served by any registry):
// writes and reads plain PDF 1.4 files of text lines (Helvetica, WinAnsi plus the Turkish letters),
// appends documents and draws a page to a bitmap with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DevExpress.Pdf
{
    public sealed class PdfDocument { public List<PdfPage> Pages { get; } = new List<PdfPage>(); }

    public sealed class PdfPage
    {
        public float Width { get; internal set; } = 595;
        public float Height { get; internal set; } = 842;
        internal readonly List<PdfTextLine> Lines = new List<PdfTextLine>();
    }

    internal struct PdfTextLine { public float X, Y, Size; public string Text; }

    public sealed class PdfDocumentProcessor : IDisposable
    {
        // Codes 128.. carry the Turkish letters WinAnsi lacks.
        private const string Extra = "ĞğİıŞş";
        private const string Differences = "/Gbreve /gbreve /Idotaccent /dotlessi /Scedilla /scedilla";

        public PdfDocument Document { get; private set; } = new PdfDocument();

        /// <summary>
        /// Loading keeps only the pages, their sizes and the text drawn with Tf, Td and Tj. Images,
        /// vector graphics and embedded fonts are dropped, unlike the DevExpress processor, which
        /// loads the whole document.
        /// </summary>
        public void LoadDocument(Stream stream) { Document = Read(ReadAll(stream)); }

        public void AppendDocument(Stream stream) { Document.Pages.AddRange(Read(ReadAll(stream)).Pages); }

        public void SaveDocument(Stream stream) { Write(Document, stream); }

        public string GetText() => string.Join("\r\n", Document.Pages.SelectMany(p => p.Lines.OrderByDescending(l => l.Y).ThenBy(l => l.X)).Select(l => l.Text));

        /// <summary>Draws page pageNumber (from 1) so its longer edge is largestEdgeLength pixels.</summary>
        public Bitmap CreateBitmap(int pageNumber, int largestEdgeLength)
        {
            if (pageNumber < 1 || pageNumber > Document.Pages.Count) throw new ArgumentOutOfRangeException(nameof(pageNumber));
            PdfPage page = Document.Pages[pageNumber - 1];
            float scale = largestEdgeLength / Math.Max(page.Width, page.Height);
            var bitmap = new Bitmap(Math.Max(1, (int)(page.Width * scale)), Math.Max(1, (int)(page.Height * scale)));
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // Only the text lines are drawn here, all in a generic sans-serif font; the
                // DevExpress processor renders the full page content.
                foreach (PdfTextLine line in page.Lines)
                    using (var font = new Font(FontFamily.GenericSansSerif, line.Size * scale, GraphicsUnit.Pixel))
                        graphics.DrawString(line.Text, font, Brushes.Black, line.X * scale, (page.Height - line.Y - line.Size) * scale);
            }
            return bitmap;
        }

        /// <summary>
        /// Dispose does nothing in this stub, while the DevExpress processor releases the loaded
        /// document here.
        /// </summary>
        public void Dispose() { }

        private static byte[] ReadAll(Stream stream) { using (var copy = new MemoryStream()) { stream.CopyTo(copy); return copy.ToArray(); } }

        internal static void Write(PdfDocument document, Stream stream)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null,
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding << /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences [128 " + Differences + "] >> >>" };
            var kids = new List<string>();
            foreach (PdfPage page in document.Pages)
            {
                var content = new StringBuilder();
                foreach (PdfTextLine line in page.Lines)
                    content.Append("BT /F1 ").Append(Num(line.Size)).Append(" Tf ").Append(Num(line.X)).Append(' ').Append(Num(line.Y)).Append(" Td (").Append(Escape(line.Text)).Append(") Tj ET\n");
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Num(page.Width) + " " + Num(page.Height) + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + objects.Count + " 0 R >>");
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";
            var encoding = Encoding.GetEncoding("iso-8859-1");
            var output = new MemoryStream();
            var offsets = new List<long>();
            void Put(string text) { byte[] bytes = encoding.GetBytes(text); output.Write(bytes, 0, bytes.Length); }
            Put("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
            for (int i = 0; i < objects.Count; i++) { offsets.Add(output.Length); Put((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n"); }
            long xref = output.Length;
            Put("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("D10") + " 00000 n \n")));
            Put("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            output.Position = 0; output.CopyTo(stream);
        }

        internal static PdfDocument Read(byte[] data)
        {
            string text = Encoding.GetEncoding("iso-8859-1").GetString(data);
            if (!text.StartsWith("%PDF-", StringComparison.Ordinal)) throw new ArgumentException("The stream is not a PDF document.");
            var objects = new Dictionary<int, string>();
            // Only objects written as plain "N 0 obj … endobj" text are found, so objects inside
            // PDF 1.5 compressed object streams are never seen; DevExpress reads those as well.
            foreach (Match match in Regex.Matches(text, @"(\d+)\s+0\s+obj\b(.*?)\bendobj", RegexOptions.Singleline)) objects[int.Parse(match.Groups[1].Value)] = match.Groups[2].Value;
            var document = new PdfDocument();
            foreach (var item in objects.OrderBy(o => o.Key))
            {
                if (!Regex.IsMatch(item.Value, @"/Type\s*/Page\b(?!s)")) continue;
                var page = new PdfPage();
                Match box = Regex.Match(item.Value, @"/MediaBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]");
                if (box.Success) { page.Width = Float(box.Groups[3].Value); page.Height = Float(box.Groups[4].Value); }
                Match contents = Regex.Match(item.Value, @"/Contents\s+(\d+)\s+0\s+R");
                if (contents.Success && objects.TryGetValue(int.Parse(contents.Groups[1].Value), out string stream)) ReadContent(Content(stream), page);
                document.Pages.Add(page);
            }
            return document;
        }

        private static string Content(string stream)
        {
            Match body = Regex.Match(stream, @"stream\r?\n(.*)\r?\nendstream", RegexOptions.Singleline);
            if (!body.Success) return "";
            // Content streams with any filter other than FlateDecode are taken as raw text here,
            // whereas DevExpress decodes the standard PDF filters.
            if (!stream.Contains("/FlateDecode")) return body.Groups[1].Value;
            var encoding = Encoding.GetEncoding("iso-8859-1");
            // zlib: two header bytes before the deflate data.
            using (var input = new MemoryStream(encoding.GetBytes(body.Groups[1].Value), 2, encoding.GetByteCount(body.Groups[1].Value) - 2))
            using (var inflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var reader = new StreamReader(inflate, encoding)) return reader.ReadToEnd();
        }

        private static void ReadContent(string content, PdfPage page)
        {
            float size = 10, x = 0, y = 0;
            foreach (Match op in Regex.Matches(content, @"([-\d.]+)\s+Tf|([-\d.]+)\s+([-\d.]+)\s+Td|\(((?:\\.|[^\\)])*)\)\s*Tj", RegexOptions.Singleline))
            {
                if (op.Groups[1].Success) size = Float(op.Groups[1].Value);
                else if (op.Groups[2].Success) { x = Float(op.Groups[2].Value); y = Float(op.Groups[3].Value); }
                else page.Lines.Add(new PdfTextLine { X = x, Y = y, Size = size, Text = Unescape(op.Groups[4].Value) });
            }
        }

        private static string Num(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        private static float Float(string value) => float.Parse(value, CultureInfo.InvariantCulture);

        private static string Escape(string text)
        {
            var output = new StringBuilder();
            foreach (char c in text ?? "")
            {
                int extra = Extra.IndexOf(c);
                if (extra >= 0) output.Append((char)(128 + extra));
                else if (c == '(' || c == ')' || c == '\\') output.Append('\\').Append(c);
                else if (c < 32) output.Append(' ');
                else output.Append(c <= 255 && (c < 128 || c >= 160) ? c : '?');
            }
            return output.ToString();
        }

        private static string Unescape(string text)
        {
            var output = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length) c = text[++i];
                output.Append(c >= 128 && c < 128 + Extra.Length ? Extra[c - 128] : c);
            }
            return output.ToString();
        }
    }
}
