/*
 * Stand-in for QuestPDF's helpers (namespace QuestPDF.Helpers): the page size and the colour
 * constants that 001's PDF builders use. The colours are the Material Design palette's values.
 */
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    /// <summary>
    /// 210 by 297 millimetres in points.
    /// </summary>
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}

public static class Colors
{
    public static readonly Color Black = "#000000";
    public static readonly Color White = "#FFFFFF";

    public static class Grey
    {
        public static readonly Color Lighten2 = "#E0E0E0";
        public static readonly Color Lighten1 = "#BDBDBD";
        public static readonly Color Darken1 = "#757575";
        public static readonly Color Darken2 = "#616161";
        public static readonly Color Darken4 = "#212121";
    }

    public static class Blue
    {
        public static readonly Color Darken3 = "#1565C0";
    }
}
