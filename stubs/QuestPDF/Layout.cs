/*
 * Stand-in for QuestPDF's layout engine: the elements behind the fluent calls. Each element is
 * measured against the space it is offered (it fits whole, fits in part and goes on to the next
 * page, or does not fit), then drawn into the area its parent gives it, through PDFsharp.
 * Columns remember which items are already drawn, so content flows onto new pages.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal enum Fit
{
    Wrap,
    Partial,
    Full
}

internal readonly record struct SpacePlan(Fit Fit, double Width, double Height)
{
    public static SpacePlan Wrap => new(Fit.Wrap, 0, 0);
}

/// <summary>
/// What the elements of one page need: the page's graphics (drawing and text measuring), its default
/// text style and the fonts made so far.
/// </summary>
internal sealed class LayoutContext
{
    private readonly Dictionary<(string, double, bool), XFont> _fonts = new();

    public required XGraphics Graphics { get; set; }
    public TextStyle PageStyle { get; set; } = TextStyle.Default;

    public XFont Font(string family, double size, bool bold)
    {
        if (!_fonts.TryGetValue((family, size, bold), out var font))
        {
            // PDFsharp's font subset loses parts of DejaVu's composed Arabic letter forms, so
            // that font is embedded whole.
            var options = family == TextBlock.RightToLeftFamily
                ? new XPdfFontOptions(PdfFontEncoding.Unicode, PdfFontEmbedding.EmbedCompleteFontFile)
                : XPdfFontOptions.UnicodeDefault;
            font = new XFont(family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, options);
            _fonts[(family, size, bold)] = font;
        }

        return font;
    }
}

internal abstract class Element
{
    /// <summary>
    /// Rounding slack, so that a height summed from parts still fits the space it came from.
    /// </summary>
    protected const double Epsilon = 0.01;

    public abstract SpacePlan Measure(LayoutContext context, XSize available);
    public abstract void Draw(LayoutContext context, XRect area);

    protected static XRect Inset(XRect area, double left, double top, double right, double bottom) =>
        new(area.X + left, area.Y + top, Math.Max(0, area.Width - left - right), Math.Max(0, area.Height - top - bottom));
}

/// <summary>
/// An element that wraps one child; the fluent methods hand it out as the child's container.
/// An empty slot takes no space.
/// </summary>
internal class ContainerElement : Element, IContainer
{
    public Element? Child { get; set; }

    public override SpacePlan Measure(LayoutContext context, XSize available) =>
        Child?.Measure(context, available) ?? new SpacePlan(Fit.Full, 0, 0);

    public override void Draw(LayoutContext context, XRect area) => Child?.Draw(context, area);
}

internal sealed class Padding : ContainerElement
{
    public double Left, Top, Right, Bottom;

    public override SpacePlan Measure(LayoutContext context, XSize available)
    {
        double width = available.Width - Left - Right, height = available.Height - Top - Bottom;
        if (width < -Epsilon || height < -Epsilon)
            return SpacePlan.Wrap;
        var plan = base.Measure(context, new XSize(Math.Max(0, width), Math.Max(0, height)));
        return plan.Fit == Fit.Wrap ? plan : plan with { Width = plan.Width + Left + Right, Height = plan.Height + Top + Bottom };
    }

    public override void Draw(LayoutContext context, XRect area) => base.Draw(context, Inset(area, Left, Top, Right, Bottom));
}

/// <summary>
/// A fixed width and/or height; the child is drawn at the top left of that box.
/// </summary>
internal sealed class Constrained : ContainerElement
{
    public double? Width, Height;

    public override SpacePlan Measure(LayoutContext context, XSize available)
    {
        if (Width > available.Width + Epsilon || Height > available.Height + Epsilon)
            return SpacePlan.Wrap;
        var plan = base.Measure(context, new XSize(Width ?? available.Width, Height ?? available.Height));
        return plan.Fit == Fit.Wrap ? plan : plan with { Width = Width ?? plan.Width, Height = Height ?? plan.Height };
    }

    public override void Draw(LayoutContext context, XRect area) =>
        base.Draw(context, new XRect(area.X, area.Y, Width ?? area.Width, Height ?? area.Height));
}

/// <summary>
/// Places the child at its measured size inside the area it is drawn in. Horizontal alignment
/// takes the whole width offered (where that is finite); vertical alignment takes the child's
/// height, so rows and columns stay as tall as their content.
/// </summary>
internal sealed class Alignment : ContainerElement
{
    public double? Horizontal, Vertical;

    public override SpacePlan Measure(LayoutContext context, XSize available)
    {
        var plan = base.Measure(context, available);
        return Horizontal is null || plan.Fit == Fit.Wrap || double.IsInfinity(available.Width) ? plan : plan with { Width = available.Width };
    }

    public override void Draw(LayoutContext context, XRect area)
    {
        var plan = base.Measure(context, area.Size);
        if (plan.Fit == Fit.Wrap)
            return;
        var width = Horizontal is null ? area.Width : Math.Min(plan.Width, area.Width);
        var height = Vertical is null ? area.Height : Math.Min(plan.Height, area.Height);
        var x = area.X + (area.Width - width) * (Horizontal ?? 0);
        var y = area.Y + (area.Height - height) * (Vertical ?? 0);
        base.Draw(context, new XRect(x, y, width, height));
    }
}

/// <summary>
/// Background, border and rounded corners drawn behind the child over the whole area.
/// </summary>
internal sealed class StyledBox : ContainerElement
{
    public double BorderWidth, CornerRadius;
    public Color BorderColor = "#000000";
    public Color? Background;

    public override void Draw(LayoutContext context, XRect area)
    {
        var radius = Math.Min(CornerRadius, Math.Min(area.Width, area.Height) / 2);
        if (Background is { } background)
            context.Graphics.DrawRoundedRectangle(new XSolidBrush(ToXColor(background)), area, new XSize(radius * 2, radius * 2));
        if (BorderWidth > 0)
        {
            var half = BorderWidth / 2;
            var inner = Math.Max(0, radius - half);
            context.Graphics.DrawRoundedRectangle(new XPen(ToXColor(BorderColor), BorderWidth), Inset(area, half, half, half, half), new XSize(inner * 2, inner * 2));
        }

        base.Draw(context, area);
    }

    public static XColor ToXColor(Color color) => XColor.FromArgb(unchecked((int)color.Argb));
}

/// <summary>
/// Keeps the child from being split: if it only fits in part, it goes to the next page whole.
/// </summary>
internal sealed class ShowEntire : ContainerElement
{
    public override SpacePlan Measure(LayoutContext context, XSize available)
    {
        var plan = base.Measure(context, available);
        return plan.Fit == Fit.Partial ? SpacePlan.Wrap : plan;
    }
}

/// <summary>
/// Items stacked top to bottom with spacing between them. What does not fit on this page is drawn
/// on the next: the column keeps the index of the first item not yet drawn whole.
/// </summary>
internal sealed class Column : Element
{
    private int _first;

    public List<ContainerElement> Items { get; } = new();
    public double Spacing { get; set; }

    public override SpacePlan Measure(LayoutContext context, XSize available) => Walk(context, available, null);

    public override void Draw(LayoutContext context, XRect area) => Walk(context, area.Size, area);

    private SpacePlan Walk(LayoutContext context, XSize available, XRect? area)
    {
        double top = 0, width = 0;
        var first = _first;
        for (var index = first; index < Items.Count; index++)
        {
            var offset = index > first ? top + Spacing : top;
            var plan = Items[index].Measure(context, new XSize(available.Width, Math.Max(0, available.Height - offset)));
            if (plan.Fit == Fit.Wrap || (plan.Fit == Fit.Full && offset + plan.Height > available.Height + Epsilon))
                return index == first ? SpacePlan.Wrap : new SpacePlan(Fit.Partial, width, top);

            if (area is { } a)
                Items[index].Draw(context, new XRect(a.X, a.Y + offset, a.Width, plan.Height));
            top = offset + plan.Height;
            width = Math.Max(width, plan.Width);
            if (plan.Fit == Fit.Partial)
                return new SpacePlan(Fit.Partial, width, top);
            if (area is not null)
                _first = index + 1;
        }

        if (area is not null)
            _first = 0;
        return new SpacePlan(Fit.Full, width, top);
    }
}

/// <summary>
/// Items side by side: constant items have their width, auto items their content's width, and
/// relative items share what is left in proportion to their sizes. When the row goes on over
/// pages, items already drawn whole are left empty on the next.
/// </summary>
internal sealed class Row : Element
{
    private readonly HashSet<int> _done = new();

    public List<(ContainerElement Slot, double? Constant, double Relative, bool Auto)> Items { get; } = new();
    public double Spacing { get; set; }

    public override SpacePlan Measure(LayoutContext context, XSize available)
    {
        var widths = Widths(context, available);
        double height = 0;
        var fit = Fit.Full;
        for (var index = 0; index < Items.Count; index++)
        {
            if (_done.Contains(index))
                continue;
            var plan = Items[index].Slot.Measure(context, new XSize(widths[index], available.Height));
            if (plan.Fit == Fit.Wrap || plan.Height > available.Height + Epsilon)
                return SpacePlan.Wrap;
            if (plan.Fit == Fit.Partial)
                fit = Fit.Partial;
            height = Math.Max(height, plan.Height);
        }

        return new SpacePlan(fit, widths.Sum() + Spacing * Math.Max(0, Items.Count - 1), height);
    }

    public override void Draw(LayoutContext context, XRect area)
    {
        var widths = Widths(context, area.Size);
        var x = area.X;
        for (var index = 0; index < Items.Count; index++)
        {
            var slot = new XRect(x, area.Y, widths[index], area.Height);
            x += widths[index] + Spacing;
            if (_done.Contains(index))
                continue;
            if (Items[index].Slot.Measure(context, slot.Size).Fit == Fit.Full)
                _done.Add(index);
            Items[index].Slot.Draw(context, slot);
        }

        if (_done.Count == Items.Count)
            _done.Clear();
    }

    private double[] Widths(LayoutContext context, XSize available)
    {
        var widths = Items.Select(item => item.Constant
            ?? (item.Auto ? item.Slot.Measure(context, new XSize(double.PositiveInfinity, available.Height)).Width : 0)).ToArray();
        var totalRelative = Items.Sum(item => item.Constant is null && !item.Auto ? item.Relative : 0);
        var left = double.IsInfinity(available.Width) ? 0 : available.Width - widths.Sum() - Spacing * Math.Max(0, Items.Count - 1);
        for (var index = 0; index < Items.Count; index++)
        {
            if (Items[index].Constant is null && !Items[index].Auto && totalRelative > 0)
                widths[index] = Math.Max(0, left) * Items[index].Relative / totalRelative;
        }

        return widths;
    }
}

/// <summary>
/// Layers drawn over each other in the order they were added; the primary layer sets the size.
/// </summary>
internal sealed class Layers : Element
{
    public List<ContainerElement> Items { get; } = new();
    public ContainerElement? Primary { get; set; }

    public override SpacePlan Measure(LayoutContext context, XSize available) =>
        Primary?.Measure(context, available) ?? new SpacePlan(Fit.Full, 0, 0);

    public override void Draw(LayoutContext context, XRect area)
    {
        foreach (var layer in Items)
        {
            if (layer == Primary || layer.Measure(context, area.Size).Fit != Fit.Wrap)
                layer.Draw(context, area);
        }
    }
}
