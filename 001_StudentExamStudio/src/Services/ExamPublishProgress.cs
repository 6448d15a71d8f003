/*
 * Reports a publish stage, with a percentage rounded and clamped to 0–100, or 0 when Total is
 * zero.
 */
namespace StudentExamStudio.Services;

public sealed record ExamPublishProgress(string Stage, int Completed, int Total)
{
    public int Percentage => Total > 0
        ? Math.Clamp((int)Math.Round(Completed * 100.0 / Total), 0, 100)
        : 0;
}
