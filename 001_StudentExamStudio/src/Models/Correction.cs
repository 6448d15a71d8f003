/*
 * A graded answer sheet: one student's result in one exam with its counts and percentage, the
 * answer read for each question, and the scan diagnostics behind each reading. Scores of
 * questions that could not be measured are stored as infinity, so the diagnostics accept the
 * named floating-point values in JSON.
 */
using System.Text.Json.Serialization;

namespace StudentExamStudio.Models;

public sealed class Correction
{
    public string Id { get; set; } = string.Empty;
    public string ExamId { get; set; } = string.Empty;
    public string StudentId { get; set; } = string.Empty;
    public string PacketId { get; set; } = string.Empty;
    public string ExamCode { get; set; } = string.Empty;
    public string FormVersion { get; set; } = string.Empty;
    public int CorrectCount { get; set; }
    public int WrongCount { get; set; }
    public int BlankCount { get; set; }
    public int Percentage { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<AnswerMark> Answers { get; set; } = new();
    public List<QuestionScanDetail> ScanDetails { get; set; } = new();
    public string? Notes { get; set; }
}

/// <summary>
/// "-" as the answer means no mark was accepted.
/// </summary>
public sealed class AnswerMark
{
    public int QuestionNumber { get; set; }
    public string Answer { get; set; } = string.Empty;
}

[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed class QuestionScanDetail
{
    public int QuestionNumber { get; set; }
    public string DetectedAnswer { get; set; } = string.Empty;
    public string SecondChoice { get; set; } = string.Empty;
    public float BestScore { get; set; }
    public float SecondScore { get; set; }
    public float Confidence { get; set; }
    public float PageThreshold { get; set; }
    public bool IsAmbiguous { get; set; }
    public string DecisionReason { get; set; } = string.Empty;
    public float FillRatio { get; set; }
    public float MeanIntensity { get; set; }
    public float StandardDeviation { get; set; }
    public float BackgroundDensity { get; set; }
    public float Contrast { get; set; }
    public float InkOutsideBubble { get; set; }
    public float NoiseScore { get; set; }
    public float StrokeScore { get; set; }
    public float Roundness { get; set; }
    public float BubbleQuality { get; set; }
    public Dictionary<string, BubbleOptionScanDetail> OptionDiagnostics { get; set; } = new();
    public float BubbleCenterX { get; set; }
    public float BubbleCenterY { get; set; }
    public byte[]? BubblePreviewPng { get; set; }
    /// <summary>
    /// Each option's bubble centre as an [x, y] pair.
    /// </summary>
    public Dictionary<string, float[]> OptionCenters { get; set; } = new();

    /// <summary>
    /// Score lead of the chosen option over the runner-up; derived, so it is not stored.
    /// </summary>
    [JsonIgnore]
    public float Gap => BestScore - SecondScore;
}

[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed class BubbleOptionScanDetail
{
    public float RawScore { get; set; }
    public float FillRatio { get; set; }
    public float MeanIntensity { get; set; }
    public float StandardDeviation { get; set; }
    public float BackgroundDensity { get; set; }
    public float Contrast { get; set; }
    public float InkOutsideBubble { get; set; }
    public float NoiseScore { get; set; }
    public float StrokeScore { get; set; }
    public float Roundness { get; set; }
    public float BubbleQuality { get; set; }
    public float FillRadius { get; set; }
    public float BubbleRadius { get; set; }
    public float OutsideRadius { get; set; }
}
