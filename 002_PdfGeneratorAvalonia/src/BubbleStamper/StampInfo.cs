/*
 * Holds one stamp's page, position in PDF points, type and radius, and can copy itself so a copy
 * can be edited apart from its source.
 */
namespace BubbleStamper;

public enum StampType { A, B, C, D, Black }

public sealed class StampInfo {
    public int PageIndex { get; set; }
    public float PdfX { get; set; }             // PDF‑point X
    public float PdfY { get; set; }             // PDF‑point Y
    public StampType Type { get; set; }
    public float RadiusPt { get; set; } = 0f;
    /// <summary>
    /// Copies all five properties into a new instance.
    /// </summary>
    public StampInfo Clone() => new() {
        PageIndex = PageIndex,
        PdfX = PdfX,
        PdfY = PdfY,
        Type = Type,
        RadiusPt = RadiusPt
    };

}
