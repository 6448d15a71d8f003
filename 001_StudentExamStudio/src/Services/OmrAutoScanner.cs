/*
 * Two immutable positional records carry values only, with no logic or validation.
 */
using StudentExamStudio.Models;

namespace StudentExamStudio.Services;

/// <summary>
/// Records compare by value, so two results are equal only when every component matches.
/// </summary>
public sealed record OmrAutoScanResult(
    int PageIndex,
    Exam Exam,
    Student Student,
    Correction Correction,
    string QrPayload);

/// <summary>
/// Nothing here ties IsAmbiguous to the scores or threshold, so whoever builds the record must keep
/// them consistent.
/// </summary>
public sealed record OmrBubbleAnalysis(
    int QuestionNumber,
    string DetectedAnswer,
    string SecondChoice,
    float BestScore,
    float SecondScore,
    float Confidence,
    float PageThreshold,
    bool IsAmbiguous);
