/*
 * Mutable settings for a scanner and for named scan jobs; the job's nullable override fields stay
 * null until set, while scanner fields start at 200 dpi greyscale with empty device names.
 */
using System;

namespace PdfGeneratorAvalonia.Services
{
    public sealed record ScannerDevice(string Id, string Name);

    public enum ScanColorMode { Grayscale, BlackWhite, Color }

    public enum ScanPaperSource { Feeder, Flatbed }

    public enum ScanJobAction { C12Reader, BubbleStamper, PdfSorter }

    public sealed class ScannerConfig
    {
        public string DeviceId { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public int Dpi { get; set; } = 200;
        public ScanColorMode ColorMode { get; set; } = ScanColorMode.Grayscale;
        public ScanPaperSource PaperSource { get; set; }
        public bool Duplex { get; set; }
        public int Brightness { get; set; }
        public int Contrast { get; set; }
    }

    public sealed class ScanJobConfig
    {
        /// <summary>
        /// Each new job gets the first eight hex characters of a fresh GUID in N format, which has
        /// no hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public string Name { get; set; } = "New Job";
        public ScanJobAction Action { get; set; }
        public bool AutoProcess { get; set; } = true;
        public string? DeviceIdOverride { get; set; }
        public int? DpiOverride { get; set; }
        public ScanColorMode? ColorModeOverride { get; set; }
        public ScanPaperSource? PaperSourceOverride { get; set; }
    }
}
