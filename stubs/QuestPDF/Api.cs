// Stand-in for the QuestPDF library, which is not available here: only the fluent members the app's
// PDF report calls, in the namespaces it names. Layout.cs lays the elements out and PDFsharp draws them.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Kept as set; the stand-in has no licence terms to apply.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Professional }

    /// <summary>A slot that takes one element, filled through the extension methods in QuestPDF.Fluent.</summary>
    public interface IContainer { }

    public interface ITableCellContainer : IContainer { }

    public sealed class TextStyle
    {
        internal static readonly TextStyle Default = new(12, "#000000");

        internal TextStyle(float size, string color) { Size = size; Color = color; }

        internal float Size { get; }
        internal string Color { get; }

        public TextStyle FontSize(float size) => new(size, Color);
        public TextStyle FontColor(string color) => new(Size, color);
    }
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.28f, 841.89f);
    }

    /// <summary>Material Design palette values as "#RRGGBB" strings.</summary>
    public static class Colors
    {
        public static class Grey
        {
            public const string Medium = "#9E9E9E";
            public const string Darken3 = "#424242";
            public const string Lighten2 = "#E0E0E0";
            public const string Lighten3 = "#EEEEEE";
        }

        public static class Blue
        {
            public const string Medium = "#2196F3";
        }

        public static class Green
        {
            public const string Medium = "#4CAF50";
            public const string Lighten2 = "#81C784";
        }

        public static class Red
        {
            public const string Medium = "#F44336";
            public const string Lighten2 = "#E57373";
            public const string Lighten4 = "#FFCDD2";
        }

        public static class Orange
        {
            public const string Medium = "#FF9800";
            public const string Lighten2 = "#FFB74D";
        }
    }
}

namespace QuestPDF.Fluent
{
    using QuestPDF.Helpers;

    public sealed class Document
    {
        private readonly DocumentContainer _container = new();

        public static Document Create(Action<DocumentContainer> handler)
        {
            var document = new Document();
            handler(document._container);
            return document;
        }

        public void GeneratePdf(string filePath) => PdfWriter.Write(_container.Pages, filePath);
    }

    public sealed class DocumentContainer
    {
        internal List<PageDescriptor> Pages { get; } = [];

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal float MarginWidth { get; private set; }
        internal TextStyle Style { get; private set; } = TextStyle.Default;
        internal Container HeaderSlot { get; } = new();
        internal Container ContentSlot { get; } = new();
        internal Container FooterSlot { get; } = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => MarginWidth = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public static class ContainerExtensions
    {
        /// <summary>
        /// Each call replaces whatever child the container already held, so content given to the
        /// same slot twice keeps only the last one; QuestPDF instead throws when a single-child
        /// container is given a second child.
        /// </summary>
        private static IContainer Wrap(IContainer container, Decorator decorator)
        {
            ((Container)container).Child = decorator;
            return (IContainer)decorator.Inner;
        }

        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        public static IContainer Padding(this IContainer c, float value) => Wrap(c, new PaddingElement(value, value, value, value));
        public static IContainer PaddingVertical(this IContainer c, float value) => Wrap(c, new PaddingElement(0, value, 0, value));
        public static IContainer PaddingTop(this IContainer c, float value) => Wrap(c, new PaddingElement(0, value, 0, 0));

        public static IContainer Border(this IContainer c, float width) => Wrap(c, new BorderElement(width, width, width, width));
        public static IContainer BorderTop(this IContainer c, float width) => Wrap(c, new BorderElement(0, width, 0, 0));
        public static IContainer BorderBottom(this IContainer c, float width) => Wrap(c, new BorderElement(0, 0, 0, width));

        /// <summary>Colours the border that the container sits in.</summary>
        public static IContainer BorderColor(this IContainer c, string color)
        {
            if (((Container)c).Owner is BorderElement border)
                border.Color = color;
            return c;
        }

        public static IContainer Background(this IContainer c, string color) => Wrap(c, new BackgroundElement(color));
        public static IContainer Height(this IContainer c, float height) => Wrap(c, new HeightElement(height));
        public static IContainer AlignRight(this IContainer c) => Wrap(c, new AlignElement(TextAlign.Right));
        public static IContainer AlignCenter(this IContainer c) => Wrap(c, new AlignElement(TextAlign.Center));

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var row = new RowDescriptor();
            handler(row);
            ((Container)c).Child = row.Row;
        }

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            handler(column);
            ((Container)c).Child = column.Column;
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var table = new TableDescriptor();
            handler(table);
            ((Container)c).Child = table.Build();
        }

        public static TextSpanDescriptor Text(this IContainer c, string text)
        {
            var element = new TextElement();
            ((Container)c).Child = element;
            return new TextDescriptor(element).Span(text);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
        {
            var element = new TextElement();
            ((Container)c).Child = element;
            handler(new TextDescriptor(element));
        }

        public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, int columns)
        {
            ((CellContainer)cell).Span = columns;
            return cell;
        }
    }

    public sealed class RowDescriptor
    {
        internal RowElement Row { get; } = new();

        public IContainer RelativeItem(float size = 1) => Row.Add(relative: true, size);
        public IContainer ConstantItem(float size) => Row.Add(relative: false, size);
    }

    public sealed class ColumnDescriptor
    {
        internal ColumnElement Column { get; } = new([], 0);

        public void Spacing(float value) => Column.Spacing = value;

        public IContainer Item()
        {
            var item = new Container();
            Column.Items.Add(item);
            return item;
        }
    }

    public sealed class TableDescriptor
    {
        private readonly TableColumnsDefinitionDescriptor _columns = new();
        private readonly TableCellDescriptor _header = new();
        private readonly TableCellDescriptor _body = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(_columns);
        public void Header(Action<TableCellDescriptor> handler) => handler(_header);
        public ITableCellContainer Cell() => _body.Cell();

        internal TableElement Build() => TableElement.Create(_columns.Weights, _header.Cells, _body.Cells);
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal List<float> Weights { get; } = [];

        public void RelativeColumn(float size) => Weights.Add(size);
    }

    public sealed class TableCellDescriptor
    {
        internal List<CellContainer> Cells { get; } = [];

        public ITableCellContainer Cell()
        {
            var cell = new CellContainer();
            Cells.Add(cell);
            return cell;
        }
    }

    public sealed class TextDescriptor
    {
        private readonly TextElement _element;

        internal TextDescriptor(TextElement element) => _element = element;

        public TextSpanDescriptor Span(string text) => Add(new Span(_ => text, dynamic: false));
        public TextSpanDescriptor CurrentPageNumber() => Add(new Span(c => c.Page.ToString(), dynamic: true));
        public TextSpanDescriptor TotalPages() => Add(new Span(c => c.Total.ToString(), dynamic: true));

        private TextSpanDescriptor Add(Span span)
        {
            _element.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }
    }

    public sealed class TextSpanDescriptor
    {
        private readonly Span _span;

        internal TextSpanDescriptor(Span span) => _span = span;

        public TextSpanDescriptor FontSize(float size) { _span.Size = size; return this; }
        public TextSpanDescriptor Bold() { _span.Bold = true; return this; }
        public TextSpanDescriptor Italic() { _span.Italic = true; return this; }
        public TextSpanDescriptor FontColor(string color) { _span.Color = color; return this; }
    }
}
