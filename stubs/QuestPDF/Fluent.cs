/*
 * Stand-in for QuestPDF's fluent API (namespace QuestPDF.Fluent): Document.Create and GeneratePdf,
 * the page descriptor, and the container, row, column, layers, text and image calls that 001's
 * PDF builders make. Each call adds an element of QuestPDF.Elements to the tree; GeneratePdf lays
 * it out page by page and draws it through PDFsharp.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = new();

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    /// <summary>
    /// Writes the PDF. Each page description gives as many pages as its content needs; header,
    /// footer and background are repeated on each of them.
    /// </summary>
    public void GeneratePdf(string filePath)
    {
        SystemFontResolver.InstallIfMissing();
        using var pdf = new PdfDocument();
        foreach (var page in _pages)
            page.Render(pdf);
        pdf.Save(filePath);
    }
}

public sealed class PageDescriptor
{
    private readonly ContainerElement _header = new(), _content = new(), _footer = new(), _background = new();
    private PageSize _size = PageSizes.A4;
    private double _margin;
    private TextStyle _style = TextStyle.Default;

    public void Size(PageSize size) => _size = size;

    public void Margin(float value, Unit unit = Unit.Point) => _margin = unit.ToPoints(value);

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(TextStyle.Default);

    public IContainer Header() => _header;
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;
    public IContainer Background() => _background;

    internal void Render(PdfDocument pdf)
    {
        Fit fit;
        do
        {
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(_size.Width);
            pdfPage.Height = XUnit.FromPoint(_size.Height);
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            var context = new LayoutContext { Graphics = graphics, PageStyle = _style };

            _background.Draw(context, new XRect(0, 0, _size.Width, _size.Height));
            var inner = new XRect(_margin, _margin, _size.Width - 2 * _margin, _size.Height - 2 * _margin);
            var header = Place(context, _header, inner.Size);
            var footer = Place(context, _footer, inner.Size);
            var contentArea = new XRect(inner.X, inner.Y + header, inner.Width, inner.Height - header - footer);
            var plan = _content.Measure(context, contentArea.Size);
            // Real QuestPDF reports content that can never fit with its own
            // DocumentLayoutException, but this stub throws InvalidOperationException, so code
            // that catches the QuestPDF type will not see it.
            if (plan.Fit == Fit.Wrap)
                throw new InvalidOperationException("The page content does not fit on an empty page.");

            _header.Draw(context, new XRect(inner.X, inner.Y, inner.Width, header));
            _footer.Draw(context, new XRect(inner.X, inner.Bottom - footer, inner.Width, footer));
            _content.Draw(context, contentArea);
            fit = plan.Fit;
        }
        while (fit == Fit.Partial);
    }

    private static double Place(LayoutContext context, ContainerElement slot, XSize available)
    {
        var plan = slot.Measure(context, available);
        // A header or footer that does not fit ends in InvalidOperationException here, where
        // QuestPDF raises its DocumentLayoutException.
        return plan.Fit == Fit.Full ? plan.Height : throw new InvalidOperationException("A page header or footer does not fit on the page.");
    }
}

public sealed class RowDescriptor
{
    internal Row Row { get; } = new();

    public void Spacing(float value) => Row.Spacing = value;

    public IContainer RelativeItem(float size = 1) => Add(null, size, false);
    public IContainer ConstantItem(float size) => Add(size, 0, false);
    public IContainer AutoItem() => Add(null, 0, true);

    private ContainerElement Add(double? constant, double relative, bool auto)
    {
        var slot = new ContainerElement();
        Row.Items.Add((slot, constant, relative, auto));
        return slot;
    }
}

public sealed class ColumnDescriptor
{
    internal Column Column { get; } = new();

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var slot = new ContainerElement();
        Column.Items.Add(slot);
        return slot;
    }
}

public sealed class LayersDescriptor
{
    internal Layers Layers { get; } = new();

    public IContainer Layer()
    {
        var slot = new ContainerElement();
        Layers.Items.Add(slot);
        return slot;
    }

    /// <summary>
    /// QuestPDF rejects a Layers element that does not have exactly one primary layer, but this
    /// stub checks nothing: with no primary layer the layers measure as empty, and a second call
    /// makes the later layer primary.
    /// </summary>
    public IContainer PrimaryLayer() => Layers.Primary = (ContainerElement)Layer();
}

public sealed class TextDescriptor
{
    internal TextBlock Block { get; } = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Block.Style = handler(TextStyle.Default);

    public TextSpanDescriptor Span(string text)
    {
        var span = new TextSpan { Text = text ?? string.Empty };
        Block.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly TextSpan _span;

    internal TextSpanDescriptor(TextSpan span)
    {
        _span = span;
    }

    public TextSpanDescriptor FontSize(float value) => Change(_span.Style.FontSize(value));
    public TextSpanDescriptor FontColor(Color color) => Change(_span.Style.FontColor(color));
    public TextSpanDescriptor Bold() => Change(_span.Style.Bold());

    /// <summary>
    /// Weight 600; the fonts here have no such face, so the bold one is used, as a font matcher
    /// picks the nearest heavier weight.
    /// </summary>
    public TextSpanDescriptor SemiBold() => Bold();

    private TextSpanDescriptor Change(TextStyle style)
    {
        _span.Style = style;
        return this;
    }
}

public sealed class ImageDescriptor
{
    private readonly ImageElement _image;

    internal ImageDescriptor(ImageElement image)
    {
        _image = image;
    }

    public ImageDescriptor FitArea()
    {
        _image.FitArea = true;
        return this;
    }
}

public static class ContainerExtensions
{
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Put(container, row.Row);
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Put(container, column.Column);
    }

    public static void Layers(this IContainer container, Action<LayersDescriptor> handler)
    {
        var layers = new LayersDescriptor();
        handler(layers);
        Put(container, layers.Layers);
    }

    public static TextSpanDescriptor Text(this IContainer container, string text)
    {
        var descriptor = new TextDescriptor();
        Put(container, descriptor.Block);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Put(container, descriptor.Block);
    }

    public static ImageDescriptor Image(this IContainer container, byte[] data) => new(Put(container, new ImageElement(data)));

    public static ImageDescriptor Image(this IContainer container, string filePath) => container.Image(File.ReadAllBytes(filePath));

    public static IContainer ShowEntire(this IContainer container) => Put(container, new ShowEntire());

    public static IContainer Padding(this IContainer container, float value) => Put(container, new Padding { Left = value, Top = value, Right = value, Bottom = value });
    public static IContainer PaddingHorizontal(this IContainer container, float value) => Put(container, new Padding { Left = value, Right = value });
    public static IContainer PaddingVertical(this IContainer container, float value) => Put(container, new Padding { Top = value, Bottom = value });
    public static IContainer PaddingLeft(this IContainer container, float value) => Put(container, new Padding { Left = value });
    public static IContainer PaddingTop(this IContainer container, float value) => Put(container, new Padding { Top = value });

    public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point) => Put(container, new Constrained { Width = unit.ToPoints(value) });
    public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point) => Put(container, new Constrained { Height = unit.ToPoints(value) });

    public static IContainer AlignLeft(this IContainer container) => Put(container, new Alignment { Horizontal = 0 });
    public static IContainer AlignCenter(this IContainer container) => Put(container, new Alignment { Horizontal = 0.5 });
    public static IContainer AlignRight(this IContainer container) => Put(container, new Alignment { Horizontal = 1 });
    public static IContainer AlignTop(this IContainer container) => Put(container, new Alignment { Vertical = 0 });
    public static IContainer AlignMiddle(this IContainer container) => Put(container, new Alignment { Vertical = 0.5 });
    public static IContainer AlignBottom(this IContainer container) => Put(container, new Alignment { Vertical = 1 });

    public static IContainer Border(this IContainer container, float width) => Box(container, box => box.BorderWidth = width);
    public static IContainer BorderColor(this IContainer container, Color color) => Box(container, box => box.BorderColor = color);
    public static IContainer Background(this IContainer container, Color color) => Box(container, box => box.Background = color);
    public static IContainer CornerRadius(this IContainer container, float radius) => Box(container, box => box.CornerRadius = radius);

    /// <summary>
    /// Border, colour, background and radius called one after another style one box.
    /// </summary>
    private static IContainer Box(IContainer container, Action<StyledBox> change)
    {
        // A repeated call on the same open box overwrites the earlier value, so
        // Border(1).Border(2) draws one 2-point border, whereas QuestPDF wraps each call in an
        // element of its own.
        var box = container is StyledBox { Child: null } open ? open : Put(container, new StyledBox());
        change(box);
        return box;
    }

    private static T Put<T>(IContainer container, T element) where T : Element
    {
        var slot = (ContainerElement)container;
        // QuestPDF signals a second child in a single-child container with
        // DocumentComposeException, but this stub throws InvalidOperationException.
        if (slot.Child is not null)
            throw new InvalidOperationException("This container already holds an element.");
        slot.Child = element;
        return element;
    }
}
