/*
 * Part of the QuestPDF stand-in: PDFsharp needs a font resolver to find font files where it has
 * no platform fonts (Linux). This one looks for TrueType files in the system's font folders:
 * Liberation Sans (Arial's metrics) for every family, DejaVu Sans for Arabic and Hebrew text, and
 * Arial itself where only Windows' fonts are found. It is installed only when no resolver is set.
 */
using PdfSharp.Fonts;

namespace QuestPDF.Drawing;

internal sealed class SystemFontResolver : IFontResolver
{
    private static readonly object InstallLock = new();

    /// <summary>
    /// Face name and the files that can serve it, best first.
    /// </summary>
    private static readonly Dictionary<string, string[]> Faces = new()
    {
        ["sans"] = ["LiberationSans-Regular.ttf", "arial.ttf", "DejaVuSans.ttf"],
        ["sans-bold"] = ["LiberationSans-Bold.ttf", "arialbd.ttf", "DejaVuSans-Bold.ttf"],
        ["rtl"] = ["DejaVuSans.ttf", "arial.ttf"],
        ["rtl-bold"] = ["DejaVuSans-Bold.ttf", "arialbd.ttf"]
    };

    private readonly Lazy<Dictionary<string, string>> _files = new(FindFontFiles);

    public static void InstallIfMissing()
    {
        lock (InstallLock)
        {
            if (GlobalFontSettings.FontResolver is null)
                GlobalFontSettings.FontResolver = new SystemFontResolver();
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var face = familyName.StartsWith("DejaVu", StringComparison.OrdinalIgnoreCase) ? "rtl" : "sans";
        return new FontResolverInfo(isBold ? face + "-bold" : face);
    }

    public byte[]? GetFont(string faceName)
    {
        foreach (var file in Faces[faceName])
        {
            if (_files.Value.TryGetValue(file, out var path))
                return File.ReadAllBytes(path);
        }

        throw new FileNotFoundException($"No font file for '{faceName}' ({string.Join(", ", Faces[faceName])}); install fonts-liberation and fonts-dejavu-core.");
    }

    private static Dictionary<string, string> FindFontFiles()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folders = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            "/usr/share/fonts",
            "/usr/local/share/fonts",
            Path.Combine(home, ".local", "share", "fonts"),
            Path.Combine(home, ".fonts")
        };
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var folder in folders.Where(folder => folder.Length > 0 && Directory.Exists(folder)))
        {
            foreach (var path in Directory.EnumerateFiles(folder, "*.ttf", options))
                files.TryAdd(Path.GetFileName(path), path);
        }

        return files;
    }
}
