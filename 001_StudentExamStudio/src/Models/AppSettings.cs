/*
 * The stored settings: university branding, exam defaults, look, the scanner hardware and the
 * saved scan jobs. The defaults are the values the settings screens show before anything is
 * saved.
 */
namespace StudentExamStudio.Models;

public sealed class AppSettings
{
    public string UniversityName { get; set; } = string.Empty;
    public string UniversityLogoPath { get; set; } = string.Empty;
    public string DefaultExamTerm { get; set; } = "First Term";
    public int DefaultExamDuration { get; set; } = 60;
    public int DefaultQuestionCount { get; set; } = 20;
    public bool ShowStudentPhoto { get; set; } = true;
    public double FontScale { get; set; } = 1.0;
    public string Theme { get; set; } = "Light";
    public ScannerHardwareSettings Scanner { get; set; } = new();
    public List<ScanJobConfig> ScanJobs { get; set; } = new();
}

/// <summary>
/// ColorMode is "Grayscale", "BlackWhite" or "Color"; PaperSource is "Feeder" or "Flatbed". A
/// blank StartButtonFolder means the scanner-inbox folder under the data directory.
/// </summary>
public sealed class ScannerHardwareSettings
{
    public int Dpi { get; set; } = 300;
    public string ColorMode { get; set; } = "Grayscale";
    public string PaperSource { get; set; } = "Feeder";
    public bool Duplex { get; set; }
    public bool AutoCrop { get; set; } = true;
    public bool AutoDeskew { get; set; } = true;
    public bool DetectBlankPages { get; set; } = true;
    public bool DoubleFeedDetection { get; set; } = true;
    public bool AutoConnect { get; set; }
    public string PreferredScannerName { get; set; } = "DR-M160II";
    public int Brightness { get; set; }
    public int Contrast { get; set; }
    public string StartButtonFolder { get; set; } = string.Empty;
}

/// <summary>
/// A saved scan job: an optional target exam and overrides of the hardware settings, where null
/// keeps the hardware value. New jobs are created without an id, so each takes a new one here.
/// </summary>
public sealed class ScanJobConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string? TargetExamId { get; set; }
    public int? DpiOverride { get; set; }
    public string? ColorModeOverride { get; set; }
    public string? PaperSourceOverride { get; set; }
    public bool AutoNavigate { get; set; } = true;
    public string Notes { get; set; } = string.Empty;
}
