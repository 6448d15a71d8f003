/*
 * The model checker's data: one listed page of a PDF in the opened folder, its analysis, one probed
 * mark, the template of expected marks in pixels, and the alignment profile as stored in
 * alignment.json (PDF points, names as written there, read case-insensitively).
 */
using System.Collections.Generic;
using System.Drawing;

namespace PdfGeneratorAvalonia.Controls;

internal sealed class C12PageItem
{
    public string PdfPath { get; set; } = "";
    public string PdfName { get; set; } = "";
    public int PageIndex { get; set; }
    public int GlobalIndex { get; set; }
}

internal sealed class C12PageAnalysis
{
    public int PageIndex { get; set; }
    public bool AlignmentOk { get; set; }
    public string Template { get; set; } = "H";
    public int Confidence { get; set; }
    public string ModelResult { get; set; } = "H";
    public List<(string, float)> TopMatches { get; set; } = new();
}

internal sealed class C12PointDetection
{
    public string Name { get; set; } = "";
    public PointF Expected { get; set; }
    public PointF Detected { get; set; }
    public bool Found { get; set; }
    public int DarkPixels { get; set; }
    public double Score { get; set; }
}

internal sealed class C12TemplatePoint
{
    public string Name { get; set; } = "";
    public PointF Point { get; set; }
    public float Radius { get; set; }
}

internal sealed class C12TemplateSet
{
    public List<C12TemplatePoint> Outer { get; set; } = new();
    public List<C12TemplatePoint> Inner { get; set; } = new();
    public List<C12TemplatePoint> ModelCircles { get; set; } = new();
}

internal sealed class C12CalibrationData
{
    public List<C12CalibrationBox>? alignmentBoxes { get; set; }
    public Dictionary<string, C12CalibrationCircle>? modelCircles { get; set; }
}

internal sealed class C12CalibrationBox
{
    public string label { get; set; } = "";
    public double x { get; set; }
    public double y { get; set; }
    public double width { get; set; }
    public double height { get; set; }
}

internal sealed class C12CalibrationCircle
{
    public double centerX { get; set; }
    public double centerY { get; set; }
    public double radius { get; set; }
}
