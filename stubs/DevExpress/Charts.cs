// Stand-in for DevExpress.XtraCharts (ChartControl and series; DevExpress is not served by any
// registry): holds series of points and draws them as bars, lines, areas or a pie with
// System.Drawing (libgdiplus under Mono), so ExportToImage writes a real image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.Utils;

namespace DevExpress.XtraCharts
{
    public enum ViewType
    {
        Bar, StackedBar, FullStackedBar, SideBySideStackedBar, SideBySideFullStackedBar, Point, Bubble, Line, StepLine, Spline,
        ScatterLine, Area, StepArea, SplineArea, StackedArea, FullStackedArea, Pie, Doughnut, Funnel
    }

    public sealed class SeriesLabel { public string TextPattern { get; set; } = "{V}"; }

    public class SeriesBase { public SeriesLabel Label { get; } = new SeriesLabel(); }

    public sealed class SeriesPoint
    {
        public SeriesPoint(string argument, double[] values) { Argument = argument; Values = values ?? new double[0]; }
        public string Argument { get; }
        public double[] Values { get; }
    }

    public sealed class Series : SeriesBase
    {
        public Series(string name, ViewType view) { Name = name; View = view; }
        public string Name { get; set; }
        public ViewType View { get; set; }
        public List<SeriesPoint> Points { get; } = new List<SeriesPoint>();
    }

    public sealed class ChartTitle { public string Text { get; set; } = ""; public Font Font { get; set; } }
    public sealed class Legend { public DefaultBoolean Visibility { get; set; } = DefaultBoolean.Default; }
    public sealed class AxisLabel { public string TextPattern { get; set; } = "{V}"; }
    public sealed class Axis { public AxisLabel Label { get; } = new AxisLabel(); }
    public abstract class Diagram { }
    public sealed class XYDiagram : Diagram { public Axis AxisY { get; } = new Axis(); }

    public sealed class ChartControl : IDisposable
    {
        private static readonly Color[] Palette = { Color.FromArgb(46, 117, 182), Color.FromArgb(237, 125, 49), Color.FromArgb(112, 173, 71), Color.FromArgb(255, 192, 0), Color.FromArgb(91, 155, 213), Color.FromArgb(165, 165, 165), Color.FromArgb(38, 68, 120), Color.FromArgb(158, 72, 14) };
        public int Width { get; set; } = 600;
        public int Height { get; set; } = 400;
        public Color BackColor { get; set; } = Color.White;
        public Legend Legend { get; } = new Legend();
        public List<Series> Series { get; } = new List<Series>();
        public List<ChartTitle> Titles { get; } = new List<ChartTitle>();

        /// <summary>
        /// Draws titles, a legend, min and max value labels, argument labels and the series shapes
        /// only; series labels are never drawn and the axis TextPattern is ignored, whereas
        /// DevExpress draws them in the exported image.
        /// </summary>
        public void ExportToImage(Stream stream, DXImageFormat format)
        {
            using (var bitmap = new Bitmap(Math.Max(1, Width), Math.Max(1, Height)))
            {
                using (Graphics g = Graphics.FromImage(bitmap)) Draw(g);
                bitmap.Save(stream, format.Format);
            }
        }

        private void Draw(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            float top = 10;
            using (var text = new Font(FontFamily.GenericSansSerif, 9))
            {
                foreach (ChartTitle title in Titles)
                {
                    Font font = title.Font ?? text;
                    SizeF size = g.MeasureString(title.Text, font);
                    g.DrawString(title.Text, font, Brushes.Black, (Width - size.Width) / 2, top);
                    top += size.Height + 6;
                }
                float legendWidth = Legend.Visibility == DefaultBoolean.False || Series.Count == 0 ? 0 : 160;
                var plot = new RectangleF(60, top + 10, Width - 80 - legendWidth, Height - top - 50);
                if (legendWidth > 0)
                {
                    var names = Series.Count == 1 && IsPie(Series[0].View) ? Series[0].Points.Select(p => p.Argument) : Series.Select(s => s.Name);
                    int i = 0;
                    foreach (string name in names)
                    {
                        using (var brush = new SolidBrush(Palette[i % Palette.Length])) g.FillRectangle(brush, Width - legendWidth + 10, top + 10 + i * 18, 12, 12);
                        g.DrawString(name ?? "", text, Brushes.Black, Width - legendWidth + 28, top + 8 + i * 18); i++;
                    }
                }
                if (Series.Count == 0 || plot.Width <= 0 || plot.Height <= 0) return;
                if (IsPie(Series[0].View)) { DrawPie(g, Series[0], plot); return; }
                var arguments = Series.SelectMany(s => s.Points.Select(p => p.Argument)).Distinct().ToList();
                // Only the first value of each point is plotted, so a Bubble series loses its size
                // value and is drawn as plain dots, unlike DevExpress, which sizes bubbles by the
                // second value.
                var values = Series.SelectMany(s => s.Points.Select(p => p.Values.FirstOrDefault())).ToList();
                double max = Math.Max(0, values.DefaultIfEmpty(0).Max()), min = Math.Min(0, values.DefaultIfEmpty(0).Min());
                if (max == min) max = min + 1;
                float Y(double v) => plot.Bottom - (float)((v - min) / (max - min)) * plot.Height;
                g.DrawLine(Pens.Gray, plot.Left, plot.Top, plot.Left, plot.Bottom);
                g.DrawLine(Pens.Gray, plot.Left, Y(0), plot.Right, Y(0));
                g.DrawString(max.ToString("N0"), text, Brushes.Gray, 2, plot.Top - 6);
                g.DrawString(min.ToString("N0"), text, Brushes.Gray, 2, plot.Bottom - 6);
                float slot = plot.Width / Math.Max(1, arguments.Count);
                for (int a = 0; a < arguments.Count; a++)
                    g.DrawString(arguments[a] ?? "", text, Brushes.Black, new RectangleF(plot.Left + a * slot, plot.Bottom + 4, slot, 30), new StringFormat { Alignment = StringAlignment.Center });
                for (int s = 0; s < Series.Count; s++)
                {
                    Color color = Palette[s % Palette.Length];
                    var points = Series[s].Points.Select(p => new PointF(plot.Left + arguments.IndexOf(p.Argument) * slot + slot / 2, Y(p.Values.FirstOrDefault()))).ToArray();
                    string view = Series[s].View.ToString();
                    if (view.Contains("Line") || view == "Point" || view == "Bubble")
                    {
                        using (var pen = new Pen(color, 2)) if (points.Length > 1 && view != "Point" && view != "Bubble") g.DrawLines(pen, points);
                        using (var brush = new SolidBrush(color)) foreach (PointF p in points) g.FillEllipse(brush, p.X - 3, p.Y - 3, 6, 6);
                    }
                    else if (view.Contains("Area") && points.Length > 1)
                        using (var brush = new SolidBrush(Color.FromArgb(150, color)))
                            g.FillPolygon(brush, points.Concat(new[] { new PointF(points.Last().X, Y(0)), new PointF(points[0].X, Y(0)) }).ToArray());
                    else
                    {
                        // Every bar view, stacked ones included, is drawn side by side in its
                        // argument slot, and stacked area views overlap; DevExpress stacks
                        // StackedBar, FullStackedBar and StackedArea values.
                        float width = slot * 0.8f / Series.Count;
                        using (var brush = new SolidBrush(color))
                            foreach (PointF p in points) g.FillRectangle(brush, p.X - slot * 0.4f + s * width, Math.Min(p.Y, Y(0)), width, Math.Abs(Y(0) - p.Y));
                    }
                }
            }
        }

        /// <summary>
        /// Funnel is drawn as a pie by this stub, while DevExpress draws a funnel shape.
        /// </summary>
        private static bool IsPie(ViewType view) => view == ViewType.Pie || view == ViewType.Doughnut || view == ViewType.Funnel;

        private static void DrawPie(Graphics g, Series series, RectangleF plot)
        {
            double total = series.Points.Sum(p => Math.Max(0, p.Values.FirstOrDefault()));
            if (total <= 0) return;
            float size = Math.Min(plot.Width, plot.Height), angle = -90;
            var box = new RectangleF(plot.Left + (plot.Width - size) / 2, plot.Top, size, size);
            for (int i = 0; i < series.Points.Count; i++)
            {
                float sweep = (float)(Math.Max(0, series.Points[i].Values.FirstOrDefault()) / total * 360);
                using (var brush = new SolidBrush(Palette[i % Palette.Length])) g.FillPie(brush, box.X, box.Y, box.Width, box.Height, angle, sweep);
                angle += sweep;
            }
            if (series.View == ViewType.Doughnut) g.FillEllipse(Brushes.White, box.X + size / 4, box.Y + size / 4, size / 2, size / 2);
        }

        /// <summary>
        /// Disposing does nothing in this stub, whereas DevExpress's ChartControl releases its
        /// resources.
        /// </summary>
        public void Dispose() { }
    }
}
