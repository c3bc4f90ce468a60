// Stand-in for DevExpress.Spreadsheet (Workbook; DevExpress is not served by any registry): a grid
// of cells with the styles, merges and row heights Allevik sets; loads and saves xlsx (minimal
// OpenXML) and xls (BIFF8 in a compound file) through SpreadsheetFiles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace DevExpress.Spreadsheet
{
    public enum DocumentFormat { Undefined, Xlsx, Xls }
    public enum BorderLineStyle { None, Thin, Medium, Thick }
    public enum SpreadsheetVerticalAlignment { Bottom, Center, Top }
    public enum SpreadsheetHorizontalAlignment { General, Left, Center, Right }

    public sealed partial class Workbook : IDisposable
    {
        public Workbook() { Worksheets = new WorksheetCollection(); }
        public WorksheetCollection Worksheets { get; private set; }

        public void LoadDocument(Stream stream, DocumentFormat format)
        {
            Worksheets = new WorksheetCollection();
            if (format == DocumentFormat.Xlsx) SpreadsheetFiles.ReadXlsx(this, stream);
            else if (format == DocumentFormat.Xls) SpreadsheetFiles.ReadXls(this, stream);
            else throw new ArgumentException("Unsupported document format.");
            if (Worksheets.Count == 0) Worksheets.Add("Sheet1");
        }

        public void SaveDocument(Stream stream, DocumentFormat format)
        {
            if (Worksheets.Count == 0) Worksheets.Add("Sheet1");
            if (format == DocumentFormat.Xlsx) SpreadsheetFiles.WriteXlsx(this, stream);
            else if (format == DocumentFormat.Xls) SpreadsheetFiles.WriteXls(this, stream);
            else throw new ArgumentException("Unsupported document format.");
        }

        /// <summary>
        /// Does nothing in this stub, unlike the DevExpress Workbook, which releases the document's
        /// resources here.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly List<Worksheet> sheets = new List<Worksheet>();
        public int Count => sheets.Count;
        public Worksheet this[int index] => sheets[index];
        public Worksheet Add(string name) { var sheet = new Worksheet(name); sheets.Add(sheet); return sheet; }
        public IEnumerator<Worksheet> GetEnumerator() => sheets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class CellStyle
    {
        public bool Bold, Italic, Wrap, TopBorder;
        public int NumberFormat;
        public string FontName; public float FontSize; public Color FontColor = Color.Empty, Fill = Color.Empty, TopBorderColor = Color.Empty;
        public SpreadsheetVerticalAlignment Vertical; public SpreadsheetHorizontalAlignment Horizontal;
        public CellStyle Copy() => (CellStyle)MemberwiseClone();
        public string Key => string.Join("|", Bold, Italic, Wrap, TopBorder, NumberFormat, FontName, FontSize, FontColor.ToArgb(), Fill.ToArgb(), TopBorderColor.ToArgb(), Vertical, Horizontal);
    }

    internal sealed class CellData { public object Value; public CellStyle Style = new CellStyle(); }

    public sealed class Worksheet
    {
        internal readonly Dictionary<(int Row, int Column), CellData> Data = new Dictionary<(int, int), CellData>();
        internal readonly List<(int Left, int Top, int Right, int Bottom)> Merges = new List<(int, int, int, int)>();
        internal readonly Dictionary<int, float> Heights = new Dictionary<int, float>();

        internal Worksheet(string name) { Name = name; Cells = new CellCollection(this); Rows = new RowCollection(this); Range = new RangeProvider(this); }
        public string Name { get; set; }
        public CellCollection Cells { get; }
        public RowCollection Rows { get; }
        public RangeProvider Range { get; }

        internal CellData At(int row, int column)
        {
            if (!Data.TryGetValue((row, column), out CellData cell)) Data[(row, column)] = cell = new CellData();
            return cell;
        }

        /// <summary>The range from the first to the last cell holding a value (A1 when there is none).</summary>
        public CellRange GetUsedRange()
        {
            var used = Data.Where(d => d.Value.Value != null).Select(d => d.Key).ToList();
            if (used.Count == 0) return new CellRange(this, 0, 0, 0, 0);
            return new CellRange(this, used.Min(k => k.Column), used.Min(k => k.Row), used.Max(k => k.Column), used.Max(k => k.Row));
        }
    }

    public sealed class CellCollection
    {
        private readonly Worksheet sheet;
        internal CellCollection(Worksheet sheet) { this.sheet = sheet; }
        public Cell this[int row, int column] => new Cell(sheet, row, column);
    }

    public sealed class Row
    {
        private readonly Worksheet sheet; private readonly int index;
        internal Row(Worksheet sheet, int index) { this.sheet = sheet; this.index = index; }
        /// <summary>Height in points.</summary>
        public float Height { get => sheet.Heights.TryGetValue(index, out float height) ? height : 15; set => sheet.Heights[index] = value; }
    }

    public sealed class RowCollection
    {
        private readonly Worksheet sheet;
        internal RowCollection(Worksheet sheet) { this.sheet = sheet; }
        public Row this[int index] => new Row(sheet, index);

        /// <summary>Inserts count empty rows before index, moving cells, merges and heights down.</summary>
        public void Insert(int index, int count)
        {
            var moved = sheet.Data.ToList(); sheet.Data.Clear();
            foreach (var item in moved) sheet.Data[(item.Key.Row >= index ? item.Key.Row + count : item.Key.Row, item.Key.Column)] = item.Value;
            for (int i = 0; i < sheet.Merges.Count; i++) { var m = sheet.Merges[i]; if (m.Top >= index) sheet.Merges[i] = (m.Left, m.Top + count, m.Right, m.Bottom + count); }
            var heights = sheet.Heights.ToList(); sheet.Heights.Clear();
            foreach (var item in heights) sheet.Heights[item.Key >= index ? item.Key + count : item.Key] = item.Value;
        }
    }

    public sealed class RangeProvider
    {
        private readonly Worksheet sheet;
        internal RangeProvider(Worksheet sheet) { this.sheet = sheet; }
        public CellRange FromLTRB(int left, int top, int right, int bottom) => new CellRange(sheet, left, top, right, bottom);
    }

    public class CellRange
    {
        internal readonly Worksheet Sheet;
        internal CellRange(Worksheet sheet, int left, int top, int right, int bottom)
        {
            Sheet = sheet; LeftColumnIndex = left; TopRowIndex = top; RightColumnIndex = right; BottomRowIndex = bottom;
            Font = new SpreadsheetFont(this); Alignment = new Alignment(this); Borders = new Borders(this);
        }
        public int LeftColumnIndex { get; }
        public int TopRowIndex { get; }
        public int RightColumnIndex { get; }
        public int BottomRowIndex { get; }
        public int RowCount => BottomRowIndex - TopRowIndex + 1;
        public int ColumnCount => RightColumnIndex - LeftColumnIndex + 1;
        public SpreadsheetFont Font { get; }
        public Alignment Alignment { get; }
        public Borders Borders { get; }
        public Color FillColor { get => First.Fill; set => Each(s => s.Fill = value); }

        internal CellStyle First => Sheet.At(TopRowIndex, LeftColumnIndex).Style;
        internal void Each(Action<CellStyle> change)
        {
            for (int row = TopRowIndex; row <= BottomRowIndex; row++)
                for (int column = LeftColumnIndex; column <= RightColumnIndex; column++) change(Sheet.At(row, column).Style);
        }

        public void Merge()
        {
            Sheet.Merges.RemoveAll(m => m.Left <= RightColumnIndex && m.Right >= LeftColumnIndex && m.Top <= BottomRowIndex && m.Bottom >= TopRowIndex);
            Sheet.Merges.Add((LeftColumnIndex, TopRowIndex, RightColumnIndex, BottomRowIndex));
        }

        /// <summary>Sets each row's height to fit its wrapped text, about 9 characters per column at the default width.</summary>
        public void AutoFitRows()
        {
            // Heights here come from character counts only. DevExpress measures the text with the
            // cell's font and the real column widths.
            for (int row = TopRowIndex; row <= BottomRowIndex; row++)
            {
                int lines = 1;
                for (int column = LeftColumnIndex; column <= RightColumnIndex; column++)
                {
                    if (!Sheet.Data.TryGetValue((row, column), out CellData cell) || cell.Value == null) continue;
                    var merge = Sheet.Merges.FirstOrDefault(m => m.Top == row && m.Left == column);
                    int width = 9 * (merge == default ? 1 : merge.Right - merge.Left + 1);
                    lines = Math.Max(lines, cell.Style.Wrap ? (Convert.ToString(cell.Value).Length + width - 1) / width : 1);
                }
                Sheet.Heights[row] = 15 * lines;
            }
        }
    }

    public sealed class Cell : CellRange
    {
        internal Cell(Worksheet sheet, int row, int column) : base(sheet, column, row, column, row) { }
        /// <summary>
        /// Value is a plain object in this stub. In DevExpress it is a CellValue, which carries the
        /// value together with its type.
        /// </summary>
        public object Value { get => Sheet.At(TopRowIndex, LeftColumnIndex).Value; set => Sheet.At(TopRowIndex, LeftColumnIndex).Value = value; }
    }

    public sealed class SpreadsheetFont
    {
        private readonly CellRange range;
        internal SpreadsheetFont(CellRange range) { this.range = range; }
        public bool Bold { get => range.First.Bold; set => range.Each(s => s.Bold = value); }
        public bool Italic { get => range.First.Italic; set => range.Each(s => s.Italic = value); }
        public string Name { get => range.First.FontName ?? "Calibri"; set => range.Each(s => s.FontName = value); }
        public double Size { get => range.First.FontSize == 0 ? 11 : range.First.FontSize; set => range.Each(s => s.FontSize = (float)value); }
        public Color Color { get => range.First.FontColor; set => range.Each(s => s.FontColor = value); }
    }

    public sealed class Alignment
    {
        private readonly CellRange range;
        internal Alignment(CellRange range) { this.range = range; }
        public bool WrapText { get => range.First.Wrap; set => range.Each(s => s.Wrap = value); }
        public SpreadsheetVerticalAlignment Vertical { get => range.First.Vertical; set => range.Each(s => s.Vertical = value); }
        public SpreadsheetHorizontalAlignment Horizontal { get => range.First.Horizontal; set => range.Each(s => s.Horizontal = value); }
    }

    public sealed class Borders
    {
        internal Borders(CellRange range) { TopBorder = new Border(range); }
        public Border TopBorder { get; }
    }

    /// <summary>The top edge of a range: its first row's cells.</summary>
    public sealed class Border
    {
        private readonly CellRange range;
        internal Border(CellRange range) { this.range = range; }
        private void Top(Action<CellStyle> change) { for (int c = range.LeftColumnIndex; c <= range.RightColumnIndex; c++) change(range.Sheet.At(range.TopRowIndex, c).Style); }
        /// <summary>
        /// Only whether a top border exists is stored, so Medium and Thick read back as Thin and
        /// are written to xlsx as thin. DevExpress keeps the line style that was set.
        /// </summary>
        public BorderLineStyle LineStyle { get => range.First.TopBorder ? BorderLineStyle.Thin : BorderLineStyle.None; set => Top(s => s.TopBorder = value != BorderLineStyle.None); }
        public Color Color { get => range.First.TopBorderColor; set => Top(s => s.TopBorderColor = value); }
    }
}
