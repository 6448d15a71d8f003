/*
 * Loads and saves the app's settings as one JSON file in the user's roaming application data, and
 * defines the saved exam profile that mirrors most of those fields. Load falls back to defaults on
 * any failure. When no printer list is stored, it pulls printer names from older keys in the same
 * text. Save writes indented JSON through AtomicFile. Failures in either direction are logged and
 * not thrown, so callers always get a usable object.
 */
using System;
using IOFile = System.IO.File;
using IOPath = System.IO.Path;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PdfGeneratorAvalonia.Services
{
    public sealed class AppSettings
    {
        /// <summary>
        /// Settings live under roaming application data, while the logs go under local application
        /// data.
        /// </summary>
        private static readonly string FilePath = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PdfMerger", "settings.json");
        public bool HallSelectionConfigured { get; set; }
        public int BackupCopies { get; set; }
        public int EmptyBubbleCopies { get; set; }
        public bool AutoPrint { get; set; }
        public bool ConfirmAfterHall { get; set; }
        public bool StaplePackets { get; set; }
        public string StageName { get; set; } = string.Empty;
        public string ExamName { get; set; } = string.Empty;
        public string BubblesFolder { get; set; } = string.Empty;
        public string QuestionsPdf { get; set; } = string.Empty;
        public string BlankBubblePdf { get; set; } = string.Empty;
        public string OutputFolder { get; set; } = string.Empty;
        public Dictionary<string, string> BlankBubblePdfByStage { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> SelectedHallNames { get; set; } = new();
        public int ModelsCount { get; set; } = 4;
        public int PagesPerModel { get; set; } = 2;
        public bool BlankAfterQuestions { get; set; } = true;
        public bool UseModelDetection { get; set; } = true;
        public bool CreatePrintFiles { get; set; } = true;
        public bool KeepMergedPdf { get; set; } = true;
        public List<string> PrinterNames { get; set; } = new();
        public ScannerConfig Scanner { get; set; } = new();
        public List<ScanJobConfig> ScanJobs { get; set; } = new();
        public List<ExamProfile> SavedExams { get; set; } = new();
        public string LicenseServerUrl { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;

        /// <summary>
        /// Returns defaults when the file is missing, unreadable or invalid JSON, and also when the
        /// JSON text is the literal null.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (IOFile.Exists(FilePath))
                {
                    var text = IOFile.ReadAllText(FilePath);
                    var settings = JsonSerializer.Deserialize<AppSettings>(text) ?? new AppSettings();
                    settings.BlankBubblePdfByStage = new(settings.BlankBubblePdfByStage, StringComparer.OrdinalIgnoreCase);
                    // Migration runs only when the PrinterNames list came back empty, so a file
                    // that already lists printers keeps them untouched.
                    if (settings.PrinterNames.Count == 0)
                    {
                        var migrated = TryMigratePrinterNames(text);
                        if (migrated.Count > 0)
                        {
                            settings.PrinterNames.AddRange(migrated);
                        }
                    }
                    return settings;
                }
            }
            catch (Exception ex)
            {
                LogSettingsError("Load", ex);
            }
            return new AppSettings();
        }

        /// <summary>
        /// Any failure, including creating the directory, is logged and swallowed, so a caller
        /// cannot tell whether the save reached disk.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(IOPath.GetDirectoryName(FilePath));
                // New serializer options are built on each save. The output uses the property
                // names as declared, with no naming policy, matching what Load reads.
                AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { LogSettingsError("Save", ex); }
        }

        /// <summary>
        /// Reads the older single PrinterName and the BubblePrinterName of only the first
        /// PrinterStations entry. Blank values are dropped and case-insensitive duplicates are
        /// removed, keeping the first: "P1" and "p1" yield just "P1". A parse error is logged and
        /// yields an empty list.
        /// </summary>
        private static List<string> TryMigratePrinterNames(string json)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                var names = new List<string>();
                if (document.RootElement.TryGetProperty("PrinterName", out var legacy) && legacy.ValueKind == JsonValueKind.String)
                {
                    var value = legacy.GetString();
                    if (!string.IsNullOrWhiteSpace(value)) names.Add(value);
                }
                if (document.RootElement.TryGetProperty("PrinterStations", out var stations) &&
                    stations.ValueKind == JsonValueKind.Array && stations.GetArrayLength() > 0)
                {
                    var station = stations[0];
                    if (station.TryGetProperty("BubblePrinterName", out var perStation) &&
                        perStation.ValueKind == JsonValueKind.String)
                    {
                        var value = perStation.GetString();
                        if (!string.IsNullOrWhiteSpace(value)) names.Add(value);
                    }
                }
                return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex)
            {
                LogSettingsError("Printer migration", ex);
            }
            return new List<string>();
        }

        /// <summary>
        /// Records the failure twice: as a full entry in the JSON log, and as one plain line in a
        /// separate text file holding only the local time and the message. Failure to write that
        /// second file is ignored.
        /// </summary>
        private static void LogSettingsError(string operation, Exception ex)
        {
            AppLog.Error("settings.operation_failed", $"Settings {operation} failed.", ex);
            try
            {
                var errorPath = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contoso", "CFlow", "settings-errors.log");
                Directory.CreateDirectory(IOPath.GetDirectoryName(errorPath));
                IOFile.AppendAllText(errorPath, $"{DateTimeOffset.Now:O} {operation}: {ex.Message}{Environment.NewLine}");
            }
            catch { }
        }
    }

    /// <summary>
    /// One saved exam setup. It carries the same job fields as AppSettings, plus exchange
    /// identifiers, an external flag with its update time, and whether the profile can currently be
    /// used.
    /// </summary>
    public sealed class ExamProfile
    {
        public string StageName { get; set; } = string.Empty;
        public string ExamName { get; set; } = string.Empty;
        public string BubblesFolder { get; set; } = string.Empty;
        public string QuestionsPdf { get; set; } = string.Empty;
        public string BlankBubblePdf { get; set; } = string.Empty;
        public string OutputFolder { get; set; } = string.Empty;
        public List<string> SelectedHallNames { get; set; } = new();
        public int ModelsCount { get; set; } = 4;
        public int PagesPerModel { get; set; } = 2;
        public bool BlankAfterQuestions { get; set; } = true;
        public bool UseModelDetection { get; set; } = true;
        public bool CreatePrintFiles { get; set; } = true;
        public bool KeepMergedPdf { get; set; } = true;
        public bool HallSelectionConfigured { get; set; }
        public int BackupCopies { get; set; }
        public int EmptyBubbleCopies { get; set; }
        public bool AutoPrint { get; set; }
        public bool ConfirmAfterHall { get; set; }
        public bool StaplePackets { get; set; }
        public List<string> PrinterNames { get; set; } = new();
        public string ExchangeExamId { get; set; } = string.Empty;
        public string ExchangeManifestPath { get; set; } = string.Empty;
        public bool IsExternal { get; set; }
        public DateTime ExternalUpdatedAtUtc { get; set; }
        public bool IsAvailable { get; set; } = true;
        public string AvailabilityMessage { get; set; } = string.Empty;
        /// <summary>
        /// Builds the list label. StageName "Stage 1", ExamName "Math" and IsAvailable false give
        /// "Stage 1 - Math (Unavailable)". A blank stage gives just "Math", and external profiles
        /// get a bracketed prefix.
        /// </summary>
        public string DisplayName =>
            (IsExternal ? "[CMark] " : string.Empty) +
            ((string.IsNullOrWhiteSpace(StageName) ? ExamName : StageName + " - " + ExamName)
            + (!IsAvailable ? " (Unavailable)" : string.Empty));
    }
}
