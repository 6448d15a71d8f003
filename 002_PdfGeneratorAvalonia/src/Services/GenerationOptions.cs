/*
 * The job description that the merger reads for one generation run, the files it produced for one
 * hall, and the printer pair that a hall was printed on.
 */
using System.Collections.Generic;

namespace PdfGeneratorAvalonia.Services;

/// <summary>
/// Unset options fall back to four models of two pages each, no backup or empty-bubble copies, and
/// a merged PDF that is kept.
/// </summary>
public sealed class GenerationOptions
{
    public string BubblesFolder { get; set; } = string.Empty;
    public string QuestionsPdf { get; set; } = string.Empty;
    public string BlankBubblePdf { get; set; } = string.Empty;
    public string OutputFolder { get; set; } = string.Empty;
    public int ModelsCount { get; set; } = 4;
    public int PagesPerModel { get; set; } = 2;
    public int BackupCopies { get; set; }
    public int EmptyBubbleCopies { get; set; }
    /// <summary>
    /// BlankAfterQuestions and KeepMergedPdf start true; every other flag starts false.
    /// </summary>
    public bool BlankAfterQuestions { get; set; } = true;
    public bool CreatePrintFiles { get; set; }
    public bool AutoPrint { get; set; }
    public bool KeepMergedPdf { get; set; } = true;
    public bool ConfirmAfterEachHall { get; set; }
    public bool StaplePackets { get; set; }
    public bool UseModelDetection { get; set; }
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<string> PrinterNames { get; set; } = new();
    public List<string> SelectedHallNames { get; set; } = new();
}

public sealed class HallOutputResult
{
    public string HallName { get; set; } = string.Empty;
    /// <summary>
    /// CombinedPdfPath may be null; the three path lists start empty.
    /// </summary>
    public string? CombinedPdfPath { get; set; }
    public List<string> BubblePacketPaths { get; set; } = new();
    public List<string> QuestionPacketPaths { get; set; } = new();
    public List<string> ExtraBlankBubblePaths { get; set; } = new();
}

/// <summary>
/// Both printer names start as empty strings.
/// </summary>
public sealed class PrinterStation
{
    public string BubblePrinterName { get; set; } = string.Empty;
    public string QuestionsPrinterName { get; set; } = string.Empty;
}
