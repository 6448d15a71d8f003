/*
 * Stand-in for QuestPDF's infrastructure types (namespace QuestPDF.Infrastructure): the container
 * and document interfaces, units, colours and text styles that 001's PDF builders name.
 */
using System.Globalization;

namespace QuestPDF.Infrastructure;

/// <summary>
/// A slot that takes one element; the fluent methods in QuestPDF.Fluent fill it.
/// </summary>
public interface IContainer
{
}

public interface IDocumentContainer
{
    void Page(Action<Fluent.PageDescriptor> handler);
}

public enum Unit
{
    Point,
    Millimetre
}

internal static class UnitExtensions
{
    public static double ToPoints(this Unit unit, float value) => unit == Unit.Millimetre ? value * 72.0 / 25.4 : value;
}

/// <summary>
/// An sRGB colour with alpha, written as "#RRGGBB" or "#AARRGGBB".
/// </summary>
public readonly struct Color
{
    internal Color(uint argb)
    {
        Argb = argb;
    }

    internal uint Argb { get; }

    public static implicit operator Color(string hex)
    {
        var digits = hex.TrimStart('#');
        var value = uint.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color(digits.Length == 6 ? 0xFF000000 | value : value);
    }
}

/// <summary>
/// Text properties; each unset one falls back to the enclosing style (span, text block, page).
/// </summary>
public sealed record TextStyle
{
    public static TextStyle Default { get; } = new();

    internal string? Family { get; init; }
    internal float? Size { get; init; }
    internal Color? Color { get; init; }
    internal bool? IsBold { get; init; }

    public TextStyle FontFamily(string family) => this with { Family = family };
    public TextStyle FontSize(float size) => this with { Size = size };
    public TextStyle FontColor(Color color) => this with { Color = color };
    internal TextStyle Bold() => this with { IsBold = true };

    internal TextStyle Over(TextStyle fallback) => new()
    {
        Family = Family ?? fallback.Family,
        Size = Size ?? fallback.Size,
        Color = Color ?? fallback.Color,
        IsBold = IsBold ?? fallback.IsBold
    };
}
