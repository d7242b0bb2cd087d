// Stand-in for the QuestPDF library: the layout behind the fluent members in Api.cs. Elements measure
// their height for a given width, split at column items and table rows when a page is full, and
// draw themselves with PDFsharp. Header and footer repeat on every page.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal enum TextAlign { Left, Center, Right }

/// <summary>What an element needs to measure and draw: graphics, page numbers, text defaults.</summary>
internal sealed record Ctx(XGraphics G, int Page, int Total, TextStyle Style, TextAlign Align = TextAlign.Left);

internal abstract class Element
{
    public abstract double Measure(Ctx c, double width);
    public abstract void Draw(Ctx c, XRect r);

    /// <summary>
    /// Splits off the part that fits in <paramref name="available"/> height. With force (at the top of a
    /// page) at least something is placed, even if it overflows. Whole elements are not split.
    /// </summary>
    public virtual (Element? Head, Element? Tail) Split(Ctx c, double width, double available, bool force)
        => force || Measure(c, width) <= available ? (this, null) : (null, this);
}

internal class Container : Element, IContainer
{
    public Element? Child;
    public Element? Owner;

    public override double Measure(Ctx c, double width) => Child?.Measure(c, width) ?? 0;
    public override void Draw(Ctx c, XRect r) => Child?.Draw(c, r);
    public override (Element? Head, Element? Tail) Split(Ctx c, double width, double available, bool force)
        => Child is null ? (this, null) : Child.Split(c, width, available, force);
}

internal sealed class CellContainer : Container, ITableCellContainer
{
    public int Span = 1;
}

/// <summary>An element around one inner slot; both parts of a split keep the decoration.</summary>
internal abstract class Decorator : Element
{
    public Element Inner;
    protected double L, T, R, B; // insets (padding)

    protected Decorator() => Inner = new Container { Owner = this };

    protected virtual Ctx Adjust(Ctx c) => c;
    protected virtual void Before(Ctx c, XRect r) { }
    protected virtual void After(Ctx c, XRect r) { }

    public override double Measure(Ctx c, double width) => T + B + Inner.Measure(Adjust(c), width - L - R);

    public override void Draw(Ctx c, XRect r)
    {
        Before(c, r);
        Inner.Draw(Adjust(c), new XRect(r.X + L, r.Y + T, Math.Max(0, r.Width - L - R), Math.Max(0, r.Height - T - B)));
        After(c, r);
    }

    public override (Element? Head, Element? Tail) Split(Ctx c, double width, double available, bool force)
    {
        var (head, rest) = Inner.Split(Adjust(c), width - L - R, available - T - B, force);
        if (head is null) return (null, this);
        return (rest is null && head == Inner ? this : With(head), rest is null ? null : With(rest));
    }

    private Decorator With(Element inner)
    {
        var copy = (Decorator)MemberwiseClone();
        copy.Inner = inner;
        return copy;
    }
}

internal sealed class PaddingElement : Decorator
{
    public PaddingElement(double left, double top, double right, double bottom) { L = left; T = top; R = right; B = bottom; }
}

internal sealed class BorderElement(double left, double top, double right, double bottom) : Decorator
{
    public string Color = "#000000";

    protected override void After(Ctx c, XRect r)
    {
        var color = Paint.Color(Color);
        void Line(double width, double x1, double y1, double x2, double y2)
        {
            if (width > 0) c.G.DrawLine(new XPen(color, width), x1, y1, x2, y2);
        }
        Line(top, r.Left, r.Top, r.Right, r.Top);
        Line(bottom, r.Left, r.Bottom, r.Right, r.Bottom);
        Line(left, r.Left, r.Top, r.Left, r.Bottom);
        Line(right, r.Right, r.Top, r.Right, r.Bottom);
    }
}

internal sealed class BackgroundElement(string color) : Decorator
{
    protected override void Before(Ctx c, XRect r) => c.G.DrawRectangle(new XSolidBrush(Paint.Color(color)), r);
}

internal sealed class AlignElement(TextAlign align) : Decorator
{
    /// <summary>
    /// Only the text alignment passed down through Ctx changes, so text lines align within the full
    /// slot width and non-text content keeps its full width and place; QuestPDF's alignment instead
    /// positions the child element itself at its own measured width.
    /// </summary>
    protected override Ctx Adjust(Ctx c) => c with { Align = align };
}

internal sealed class HeightElement(double height) : Decorator
{
    public override double Measure(Ctx c, double width) => height;
    public override void Draw(Ctx c, XRect r) => Inner.Draw(c, new XRect(r.X, r.Y, r.Width, height));
    public override (Element? Head, Element? Tail) Split(Ctx c, double width, double available, bool force)
        => force || height <= available ? (this, null) : (null, this);
}

/// <summary>Items side by side: constant widths first, the rest shared by relative weights.</summary>
internal sealed class RowElement : Element
{
    /// <summary>
    /// A row keeps Element's whole-or-nothing Split, so it is never divided across pages and moves
    /// to the next page as one block; QuestPDF lets row items continue on the following page.
    /// </summary>
    private readonly List<(Container Slot, bool Relative, double Size)> _items = [];

    public Container Add(bool relative, double size)
    {
        var slot = new Container();
        _items.Add((slot, relative, size));
        return slot;
    }

    private double[] Widths(double width)
    {
        var constant = _items.Where(i => !i.Relative).Sum(i => i.Size);
        var weights = _items.Where(i => i.Relative).Sum(i => i.Size);
        var free = Math.Max(0, width - constant);
        return _items.Select(i => !i.Relative ? i.Size : weights > 0 ? free * i.Size / weights : 0).ToArray();
    }

    public override double Measure(Ctx c, double width)
    {
        var widths = Widths(width);
        return _items.Select((item, n) => item.Slot.Measure(c, widths[n])).DefaultIfEmpty(0).Max();
    }

    public override void Draw(Ctx c, XRect r)
    {
        var widths = Widths(r.Width);
        var x = r.X;
        for (var n = 0; n < _items.Count; n++)
        {
            _items[n].Slot.Draw(c, new XRect(x, r.Y, widths[n], r.Height));
            x += widths[n];
        }
    }
}

/// <summary>Items top to bottom with spacing between them; splits between items.</summary>
internal sealed class ColumnElement(List<Element> items, double spacing) : Element
{
    public List<Element> Items { get; } = items;
    public double Spacing = spacing;

    public override double Measure(Ctx c, double width)
        => Items.Sum(i => i.Measure(c, width)) + Spacing * Math.Max(0, Items.Count - 1);

    public override void Draw(Ctx c, XRect r)
    {
        var y = r.Y;
        foreach (var item in Items)
        {
            var height = item.Measure(c, r.Width);
            item.Draw(c, new XRect(r.X, y, r.Width, height));
            y += height + Spacing;
        }
    }

    public override (Element? Head, Element? Tail) Split(Ctx c, double width, double available, bool force)
    {
        var head = new List<Element>();
        var used = 0.0;
        for (var n = 0; n < Items.Count; n++)
        {
            var gap = head.Count > 0 ? Spacing : 0;
            var height = Items[n].Measure(c, width);
            if (used + gap + height <= available)
            {
                head.Add(Items[n]);
                used += gap + height;
                continue;
            }

            var (part, rest) = Items[n].Split(c, width, available - used - gap, force && head.Count == 0);
            if (part is not null) head.Add(part);
            if (head.Count == 0) return (null, this);
            var remaining = new List<Element>();
            if (rest is not null) remaining.Add(rest);
            remaining.AddRange(Items.Skip(n + 1));
            return (new ColumnElement(head, Spacing), remaining.Count > 0 ? new ColumnElement(remaining, Spacing) : null);
        }
        return (this, null);
    }
}

/// <summary>Cells flow left to right into rows of the defined columns; the header repeats on every page.</summary>
internal sealed class TableElement : Element
{
    private readonly List<float> _weights;
    private readonly List<List<(CellContainer Cell, int Column, int Span)>> _header;
    private readonly List<List<(CellContainer Cell, int Column, int Span)>> _body;

    private TableElement(List<float> weights, List<List<(CellContainer, int, int)>> header, List<List<(CellContainer, int, int)>> body)
    {
        _weights = weights;
        _header = header;
        _body = body;
    }

    public static TableElement Create(List<float> weights, List<CellContainer> header, List<CellContainer> body)
        => new(weights, Rows(header, weights.Count), Rows(body, weights.Count));

    private static List<List<(CellContainer, int, int)>> Rows(List<CellContainer> cells, int columns)
    {
        var rows = new List<List<(CellContainer, int, int)>>();
        var column = columns;
        foreach (var cell in cells)
        {
            var span = Math.Clamp(cell.Span, 1, Math.Max(1, columns));
            if (column + span > columns)
            {
                rows.Add([]);
                column = 0;
            }
            rows[^1].Add((cell, column, span));
            column += span;
        }
        return rows;
    }

    private double[] Edges(double width)
    {
        var total = _weights.Sum();
        var edges = new double[_weights.Count + 1];
        for (var n = 0; n < _weights.Count; n++)
            edges[n + 1] = edges[n] + (total > 0 ? width * _weights[n] / total : 0);
        return edges;
    }

    private static double RowHeight(Ctx c, List<(CellContainer Cell, int Column, int Span)> row, double[] edges)
        => row.Select(x => x.Cell.Measure(c, edges[x.Column + x.Span] - edges[x.Column])).DefaultIfEmpty(0).Max();

    public override double Measure(Ctx c, double width)
    {
        var edges = Edges(width);
        return _header.Concat(_body).Sum(row => RowHeight(c, row, edges));
    }

    public override void Draw(Ctx c, XRect r)
    {
        var edges = Edges(r.Width);
        var y = r.Y;
        foreach (var row in _header.Concat(_body))
        {
            var height = RowHeight(c, row, edges);
            foreach (var (cell, column, span) in row)
                cell.Draw(c, new XRect(r.X + edges[column], y, edges[column + span] - edges[column], height));
            y += height;
        }
    }

    public override (Element? Head, Element? Tail) Split(Ctx c, double width, double available, bool force)
    {
        var edges = Edges(width);
        var used = _header.Sum(row => RowHeight(c, row, edges));
        var count = 0;
        while (count < _body.Count && used + RowHeight(c, _body[count], edges) <= available)
            used += RowHeight(c, _body[count++], edges);

        if (count == _body.Count) return (this, null);
        if (count == 0 && !force) return (null, this);
        count = Math.Max(count, 1);
        return (new TableElement(_weights, _header, _body.Take(count).ToList()),
                count < _body.Count ? new TableElement(_weights, _header, _body.Skip(count).ToList()) : null);
    }
}

internal sealed class Span(Func<Ctx, string> text, bool dynamic)
{
    public Func<Ctx, string> Text { get; } = text;
    public bool Dynamic { get; } = dynamic;
    public float? Size;
    public bool Bold;
    public bool Italic;
    public string? Color;
}

/// <summary>Spans of styled text, wrapped at spaces (and inside words longer than a line).</summary>
internal sealed partial class TextElement : Element
{
    public List<Span> Spans { get; } = [];

    private sealed record Piece(string Text, XFont Font, XBrush Brush, double X);

    private sealed class Line
    {
        public List<Piece> Pieces { get; } = [];
        public double Width, Ascent, Height;
    }

    private (double Width, TextStyle Style, List<Line> Lines)? _cache;

    [GeneratedRegex(@"(\s+)")]
    private static partial Regex Words();

    private List<Line> Layout(Ctx c, double width)
    {
        if (_cache is { } hit && hit.Width == width && hit.Style == c.Style) return hit.Lines;

        var lines = new List<Line> { new() };
        foreach (var span in Spans)
        {
            var font = Paint.Font(span.Size ?? c.Style.Size, span.Bold, span.Italic);
            var brush = new XSolidBrush(Paint.Color(span.Color ?? c.Style.Color));
            var ascent = font.Size * font.CellAscent / font.Metrics.UnitsPerEm;
            var paragraphs = span.Text(c).Replace("\r\n", "\n").Split('\n');

            for (var p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0) lines.Add(new Line());
                Grow(lines[^1]);
                foreach (var word in Words().Split(paragraphs[p]).Where(w => w.Length > 0))
                {
                    var blank = char.IsWhiteSpace(word[0]);
                    if (blank && lines[^1].Pieces.Count == 0) continue;
                    var wordWidth = c.G.MeasureString(word, font).Width;
                    if (!blank && lines[^1].Pieces.Count > 0 && lines[^1].Width + wordWidth > width)
                        NewLine();
                    if (blank || wordWidth <= width)
                    {
                        Place(word, wordWidth);
                        continue;
                    }
                    // A word wider than the line is broken between characters.
                    var chunk = "";
                    foreach (var ch in word)
                    {
                        if (chunk.Length > 0 && c.G.MeasureString(chunk + ch, font).Width > width)
                        {
                            Place(chunk, c.G.MeasureString(chunk, font).Width);
                            NewLine();
                            chunk = "";
                        }
                        chunk += ch;
                    }
                    Place(chunk, c.G.MeasureString(chunk, font).Width);
                }
            }

            void Grow(Line line)
            {
                line.Ascent = Math.Max(line.Ascent, ascent);
                line.Height = Math.Max(line.Height, font.GetHeight());
            }

            void NewLine()
            {
                lines.Add(new Line());
                Grow(lines[^1]);
            }

            void Place(string text, double textWidth)
            {
                var line = lines[^1];
                line.Pieces.Add(new Piece(text, font, brush, line.Width));
                line.Width += textWidth;
                Grow(line);
            }
        }

        if (!Spans.Any(s => s.Dynamic)) _cache = (width, c.Style, lines);
        return lines;
    }

    public override double Measure(Ctx c, double width) => Layout(c, width).Sum(l => l.Height);

    public override void Draw(Ctx c, XRect r)
    {
        var y = r.Y;
        foreach (var line in Layout(c, r.Width))
        {
            // Trailing blanks do not count when a line is aligned.
            var last = line.Pieces.LastOrDefault(p => !string.IsNullOrWhiteSpace(p.Text));
            var used = last is null ? 0 : last.X + c.G.MeasureString(last.Text, last.Font).Width;
            var x = r.X + c.Align switch
            {
                TextAlign.Right => r.Width - used,
                TextAlign.Center => (r.Width - used) / 2,
                _ => 0
            };
            foreach (var piece in line.Pieces)
                c.G.DrawString(piece.Text, piece.Font, piece.Brush, x + piece.X, y + line.Ascent, XStringFormats.BaseLineLeft);
            y += line.Height;
        }
    }
}

internal static class Paint
{
    /// <summary>"#RRGGBB" as the report passes colours.</summary>
    public static XColor Color(string hex)
    {
        // The hex digits are read as one number and only the low three bytes are kept, so only the
        // six-digit form gives the intended colour: an eight-digit value loses its alpha pair and
        // "#F00" reads as 0xF00, giving red 0, green 15, blue 0. QuestPDF accepts the short and
        // alpha forms.
        var v = Convert.ToInt32(hex.TrimStart('#'), 16);
        return XColor.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255);
    }

    public static XFont Font(double size, bool bold, bool italic)
        => new(ReportFontResolver.Family, size, (bold, italic) switch
        {
            (true, true) => XFontStyleEx.BoldItalic,
            (true, false) => XFontStyleEx.Bold,
            (false, true) => XFontStyleEx.Italic,
            _ => XFontStyleEx.Regular
        }, new XPdfFontOptions(PdfFontEncoding.Unicode)); // file names may hold any character
}

/// <summary>Lays each page's content out over as many pages as it needs, then draws them.</summary>
internal static class PdfWriter
{
    public static void Write(IReadOnlyList<PageDescriptor> pages, string filePath)
    {
        ReportFontResolver.Install();
        var measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);

        var laidOut = new List<(PageDescriptor Page, Element Body, double HeaderHeight, double FooterHeight)>();
        foreach (var page in pages)
        {
            var c = new Ctx(measure, 0, 0, page.Style);
            var width = page.PageSize.Width - 2 * page.MarginWidth;
            var headerHeight = page.HeaderSlot.Measure(c, width);
            var footerHeight = page.FooterSlot.Measure(c, width);
            var available = page.PageSize.Height - 2 * page.MarginWidth - headerHeight - footerHeight;

            Element? rest = page.ContentSlot;
            while (rest is not null)
            {
                // With force set, content taller than an empty page is still placed and drawn past
                // the bottom of the page; QuestPDF instead stops with a layout exception for
                // content that can never fit.
                var (head, next) = rest.Split(c, width, available, force: true);
                laidOut.Add((page, head!, headerHeight, footerHeight));
                rest = next;
            }
        }

        using var document = new PdfDocument();
        for (var n = 0; n < laidOut.Count; n++)
        {
            var (page, body, headerHeight, footerHeight) = laidOut[n];
            var pdfPage = document.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
            pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
            using var g = XGraphics.FromPdfPage(pdfPage);

            var c = new Ctx(g, n + 1, laidOut.Count, page.Style);
            var m = page.MarginWidth;
            var width = page.PageSize.Width - 2 * m;
            page.HeaderSlot.Draw(c, new XRect(m, m, width, headerHeight));
            body.Draw(c, new XRect(m, m + headerHeight, width, body.Measure(c, width)));
            page.FooterSlot.Draw(c, new XRect(m, page.PageSize.Height - m - footerHeight, width, footerHeight));
        }
        document.Save(filePath);
    }
}
