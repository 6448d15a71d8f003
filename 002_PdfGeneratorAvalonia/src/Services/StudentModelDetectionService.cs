/*
 * Converts each page of a PDF into a version letter by rendering it, locating the alignment boxes
 * from a saved calibration profile, and fitting a perspective mapping between the found boxes and
 * their profile positions. The inverse mapping moves each profile version circle onto the scanned
 * page, where the darkest filled circle wins. Any page where alignment or marking fails yields "H"
 * and is listed as unresolved. The profile is read once per call and reused for every page at the
 * same dpi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using PdfiumViewer;

namespace PdfGeneratorAvalonia.Services;

/// <summary>
/// Models holds one entry per page in page order; UnresolvedPages holds the zero-based indices of
/// pages whose entry is not A to D.
/// </summary>
public sealed class StudentModelDetectionResult
{
    public required IReadOnlyList<string> Models { get; init; }
    public required IReadOnlyList<int> UnresolvedPages { get; init; }
}

public static class StudentModelDetectionService
{
    /// <summary>
    /// Reference resolution for the fixed search radii in GetSearchRadius and the default render
    /// resolution.
    /// </summary>
    private const float BaseDpi = 200f;
    /// <summary>
    /// A circle counts as marked from this score on, about half filled: fully black it scores about
    /// 0.51 over its search disc of 1.4 times its radius, and a printed outline alone about 0.1.
    /// The model checker counts a mark by the same rule.
    /// </summary>
    internal const double MinMarkedScore = 0.25;

    public static StudentModelDetectionResult DetectModels(string pdfPath, int threshold = 140, float dpi = BaseDpi)
    {
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
            throw new FileNotFoundException("Bubble PDF not found.", pdfPath);

        var template = BuildTemplate(dpi);
        using var doc = PdfDocument.Load(pdfPath);
        var models = new List<string>(doc.PageCount);
        var unresolvedPages = new List<int>();
        for (var i = 0; i < doc.PageCount; i++)
        {
            var size = doc.PageSizes[i];
            // PDF page sizes are in points (1/72 inch), so a 612-point-wide page at 200 dpi
            // renders 1700 pixels wide; Max keeps degenerate sizes at one pixel.
            var width = Math.Max(1, (int)(size.Width * dpi / 72f));
            var height = Math.Max(1, (int)(size.Height * dpi / 72f));
            using var bitmap = (Bitmap)doc.Render(i, width, height, dpi, dpi, false);
            var detected = DetectModel(bitmap, template, threshold);
            models.Add(detected);
            if (!IsResolvedModel(detected))
                unresolvedPages.Add(i);
        }
        return new StudentModelDetectionResult { Models = models, UnresolvedPages = unresolvedPages };
    }

    /// <summary>
    /// With the default dpi of 72 the scale is 1, so profile coordinates are used directly as pixel
    /// coordinates of the given bitmap.
    /// </summary>
    internal static string DetectModelForTesting(Bitmap bitmap, string calibrationJson, int threshold = 140, float dpi = 72f)
    {
        var template = BuildTemplateFromJson(calibrationJson, dpi);
        return DetectModel(bitmap, template, threshold);
    }

    /// <summary>
    /// Needs all four alignment detections because the homography has eight unknowns and each point
    /// gives two equations.
    /// </summary>
    private static string DetectModel(Bitmap bitmap, C12TemplateSet template, int threshold)
    {
        var outerDetections = new List<C12PointDetection>();
        foreach (var pt in template.Outer)
            outerDetections.Add(DetectDarkSquare(bitmap, pt.Name, pt.Point, GetSearchRadius(template.Dpi, true), threshold));

        var foundCount = outerDetections.Count(d => d.Found);
        if (foundCount < 4 || template.ModelCircles.Count == 0) return "H";

        var src = outerDetections.Where(d => d.Found).Select(d => d.Detected).ToList();
        // Keeps the template points whose own detection was found, in template order, so they
        // pair with src by position even where boxes share a name.
        var dst = template.Outer.Where((d, i) => outerDetections[i].Found).Select(d => d.Point).ToList();
        if (src.Count < 4 || dst.Count < 4) return "H";

        try
        {
            // The fitted mapping goes from page pixels to profile pixels; its inverse takes
            // profile circle centres onto the scanned page.
            var h = SolveHomography(src, dst);
            var inv = InvertHomography(h);
            var modelDetections = new List<C12PointDetection>();
            foreach (var pt in template.ModelCircles)
            {
                var mapped = ApplyHomography(inv, pt.Point);
                // Circles are searched at their own scaled radius, never smaller than 4 pixels.
                modelDetections.Add(DetectDarkSquare(bitmap, pt.Name, mapped, Math.Max(4f, pt.Radius), threshold));
            }
            // Highest fill ratio wins and the dark pixel count breaks ties; blank or only outlined
            // circles stay under MinMarkedScore and so cannot win.
            var best = modelDetections.Where(d => d.Found && d.Score >= MinMarkedScore && IsResolvedModel(d.Name)).OrderByDescending(d => d.Score).ThenByDescending(d => d.DarkPixels).FirstOrDefault();
            return best?.Name ?? "H";
        }
        catch (Exception ex)
        {
            AppLog.Warning("model_detection.homography_failed", "Could not solve page alignment.", ex);
            return "H";
        }
    }

    /// <summary>
    /// Case-insensitive, so "a" counts as resolved; "H" and any other label do not.
    /// </summary>
    private static bool IsResolvedModel(string model)
        => string.Equals(model, "A", StringComparison.OrdinalIgnoreCase)
           || string.Equals(model, "B", StringComparison.OrdinalIgnoreCase)
           || string.Equals(model, "C", StringComparison.OrdinalIgnoreCase)
           || string.Equals(model, "D", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scans only the pixels inside a circle around the expected point and returns their
    /// darkness-weighted centroid, so a box slightly off its profile position is still located.
    /// </summary>
    private static C12PointDetection DetectDarkSquare(Bitmap bitmap, string name, PointF expected, float radius, int threshold)
    {
        // Clamping keeps the scan on the bitmap; a centre far outside collapses the window to an
        // edge column or row that fails the distance test, giving Found false.
        var minX = Clamp((int)Math.Floor(expected.X - radius), 0, bitmap.Width - 1);
        var maxX = Clamp((int)Math.Ceiling(expected.X + radius), 0, bitmap.Width - 1);
        var minY = Clamp((int)Math.Floor(expected.Y - radius), 0, bitmap.Height - 1);
        var maxY = Clamp((int)Math.Ceiling(expected.Y + radius), 0, bitmap.Height - 1);
        var rr = radius * radius;
        double sumX = 0, sumY = 0, totalWeight = 0;
        var darkPixels = 0;
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var dx = x - expected.X;
                var dy = y - expected.Y;
                // Corners of the bounding square lie outside the circle and are skipped.
                if (dx * dx + dy * dy > rr) continue;
                var c = bitmap.GetPixel(x, y);
                var gray = (c.R + c.G + c.B) / 3;
                if (gray > threshold) continue;
                // With threshold 140, gray 0 weighs 1, gray 126 weighs 0.1, and gray 133 would
                // weigh 0.05 but is raised to 0.1, so every counted pixel contributes.
                var weight = Math.Max(0.1, (threshold - gray) / (double)threshold);
                sumX += x * weight;
                sumY += y * weight;
                totalWeight += weight;
                darkPixels++;
            }
        }
        if (totalWeight <= 0 || darkPixels == 0)
            return new C12PointDetection { Name = name, Expected = expected, Detected = expected, Found = false, DarkPixels = 0, Score = 0 };
        // Score divides total weight by the circle area, so a fully black circle scores about 1
        // and a half-filled one about 0.5.
        return new C12PointDetection
        {
            Name = name,
            Expected = expected,
            Detected = new PointF((float)(sumX / totalWeight), (float)(sumY / totalWeight)),
            Found = true,
            DarkPixels = darkPixels,
            Score = totalWeight / (Math.PI * radius * radius)
        };
    }

    private static C12TemplateSet BuildTemplate(float dpi)
    {
        if (TryBuildCalibTemplate(dpi, out var calibTemplate)) return calibTemplate!;
        throw new InvalidOperationException("No alignment profile was found. Save alignment boxes and model positions from the Alignment page first.");
    }

    /// <summary>
    /// The first existing file that parses decides the result, even when it lacks enough boxes or
    /// circles; later candidates are tried only after a read or parse exception.
    /// </summary>
    private static bool TryBuildCalibTemplate(float dpi, out C12TemplateSet? result)
    {
        result = null;
        foreach (var path in AlignmentProfileStore.CandidatePaths)
        {
            if (!File.Exists(path)) continue;
            try
            {
                var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                result = BuildTemplateFromJson(json, dpi);
                return result.Outer.Count >= 4 && result.ModelCircles.Count > 0;
            }
            catch (Exception ex)
            {
                AppLog.Warning("model_detection.profile_invalid", "Skipped an invalid alignment profile.", ex, new { path });
            }
        }
        return false;
    }

    /// <summary>
    /// Profile values are in points and are scaled to pixels; at 200 dpi a box at x 100 with width
    /// 10 has its centre at 105 × 2.78 ≈ 291.7 pixels.
    /// </summary>
    private static C12TemplateSet BuildTemplateFromJson(string json, float dpi)
    {
        var data = JsonSerializer.Deserialize<C12CalibrationData>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (data?.alignmentBoxes == null || data.alignmentBoxes.Count < 4)
            throw new InvalidDataException("Alignment profile requires at least four alignment boxes.");
        var scale = dpi / 72f;
        // At most the first six boxes are used; a missing label falls back to "Align".
        var outer = data.alignmentBoxes.Take(6).Select(b => new C12TemplatePoint
        {
            Name = string.IsNullOrWhiteSpace(b.label) ? "Align" : b.label,
            Point = new PointF((b.x + b.width / 2f) * scale, (b.y + b.height / 2f) * scale),
            Radius = Math.Max(b.width, b.height) * scale * 2.5f
        }).ToList();
        // Circles are ordered by key, so equal scores resolve to the earlier letter; a 5-point
        // radius at 200 dpi becomes 5 × 2.78 × 1.4 ≈ 19.4 pixels.
        var circles = data.modelCircles == null ? new List<C12TemplatePoint>() : data.modelCircles.OrderBy(kv => kv.Key).Select(kv => new C12TemplatePoint
        {
            Name = kv.Key,
            Point = new PointF(kv.Value.centerX * scale, kv.Value.centerY * scale),
            Radius = Math.Max(4f, kv.Value.radius * scale * 1.4f)
        }).ToList();
        return new C12TemplateSet { Dpi = dpi, Outer = outer, ModelCircles = circles };
    }

    /// <summary>
    /// At 200 dpi the alignment search radius is 55 pixels, at 72 dpi about 19.8; the radius scales
    /// linearly with dpi.
    /// </summary>
    private static float GetSearchRadius(float dpi, bool outer)
    {
        var scale = dpi / BaseDpi;
        return outer ? 55f * scale : 38f * scale;
    }

    private sealed class C12TemplateSet { public required float Dpi { get; init; } public required List<C12TemplatePoint> Outer { get; init; } public required List<C12TemplatePoint> ModelCircles { get; init; } }
    private sealed class C12TemplatePoint { public required string Name { get; init; } public required PointF Point { get; init; } public required float Radius { get; init; } }
    private sealed class C12PointDetection { public required string Name { get; init; } public required PointF Expected { get; init; } public required PointF Detected { get; init; } public required bool Found { get; init; } public required int DarkPixels { get; init; } public required double Score { get; init; } }
    private sealed class C12CalibrationData { public List<C12CalibBox> alignmentBoxes { get; set; } = null!; public Dictionary<string, C12CalibCircle>? modelCircles { get; set; } }
    private sealed class C12CalibBox { public string label { get; set; } = ""; public float x { get; set; } public float y { get; set; } public float width { get; set; } public float height { get; set; } }
    private sealed class C12CalibCircle { public float centerX { get; set; } public float centerY { get; set; } public float radius { get; set; } }

    /// <summary>
    /// Fits a projective mapping with its last coefficient fixed at 1; four pairs give an exact
    /// solution, and more give a least-squares fit through the normal equations.
    /// </summary>
    private static double[] SolveHomography(List<PointF> src, List<PointF> dst)
    {
        var n = src.Count;
        var a = new double[2 * n, 8];
        var b = new double[2 * n];
        for (var i = 0; i < n; i++)
        {
            double x = src[i].X, y = src[i].Y, u = dst[i].X, v = dst[i].Y;
            var row = i * 2;
            // Each pair adds one row for u and one for v, with the denominator terms moved to the
            // left side.
            a[row, 0] = x; a[row, 1] = y; a[row, 2] = 1; a[row, 6] = -u * x; a[row, 7] = -u * y; b[row] = u;
            a[row + 1, 3] = x; a[row + 1, 4] = y; a[row + 1, 5] = 1; a[row + 1, 6] = -v * x; a[row + 1, 7] = -v * y; b[row + 1] = v;
        }
        // Normal equations: ATA * h = ATb
        var ata = new double[8, 8];
        var atb = new double[8];
        for (var r = 0; r < 2 * n; r++)
            for (var i = 0; i < 8; i++)
            {
                atb[i] += a[r, i] * b[r];
                for (var j = 0; j < 8; j++) ata[i, j] += a[r, i] * a[r, j];
            }
        var h = SolveLinear(ata, atb);
        return new[] { h[0], h[1], h[2], h[3], h[4], h[5], h[6], h[7], 1 };
    }

    /// <summary>
    /// Gauss-Jordan elimination with partial pivoting on an augmented copy, so the inputs are left
    /// untouched.
    /// </summary>
    private static double[] SolveLinear(double[,] a, double[] b)
    {
        var n = b.Length;
        var m = new double[n, n + 1];
        for (var r = 0; r < n; r++) { for (var c = 0; c < n; c++) m[r, c] = a[r, c]; m[r, n] = b[r]; }
        for (var i = 0; i < n; i++)
        {
            var pivot = i;
            for (var r = i + 1; r < n; r++) if (Math.Abs(m[r, i]) > Math.Abs(m[pivot, i])) pivot = r;
            if (pivot != i) for (var c = 0; c <= n; c++) (m[i, c], m[pivot, c]) = (m[pivot, c], m[i, c]);
            var div = m[i, i];
            // A near-zero pivot, such as three collinear alignment points, throws here and
            // DetectModel turns that into "H".
            if (Math.Abs(div) < 1e-12) throw new InvalidOperationException("Singular matrix.");
            for (var c = i; c <= n; c++) m[i, c] /= div;
            for (var r = 0; r < n; r++)
            {
                if (r == i) continue;
                var f = m[r, i];
                for (var c = i; c <= n; c++) m[r, c] -= f * m[i, c];
            }
        }
        var result = new double[n];
        for (var i = 0; i < n; i++) result[i] = m[i, n];
        return result;
    }

    /// <summary>
    /// Inverts the 3×3 matrix by its adjugate over the determinant; the result is not renormalised
    /// because the projective division in ApplyHomography cancels any overall scale.
    /// </summary>
    private static double[] InvertHomography(double[] h)
    {
        double a = h[0], b = h[1], c = h[2], d = h[3], e = h[4], f = h[5], g = h[6], i = h[7], j = h[8];
        var det = a * (e * j - f * i) - b * (d * j - f * g) + c * (d * i - e * g);
        if (Math.Abs(det) < 1e-12) throw new InvalidOperationException("Non-invertible homography.");
        return new[]
        {
            (e * j - f * i) / det, (c * i - b * j) / det, (b * f - c * e) / det,
            (f * g - d * j) / det, (a * j - c * g) / det, (c * d - a * f) / det,
            (d * i - e * g) / det, (b * g - a * i) / det, (a * e - b * d) / det
        };
    }

    private static PointF ApplyHomography(double[] h, PointF p)
    {
        var w = h[6] * p.X + h[7] * p.Y + h[8];
        // A near-zero denominator returns the input point unchanged rather than dividing by zero.
        if (Math.Abs(w) < 1e-12) return p;
        return new PointF((float)((h[0] * p.X + h[1] * p.Y + h[2]) / w), (float)((h[3] * p.X + h[4] * p.Y + h[5]) / w));
    }

    private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
}
