/*
 * The manifest.json of a published exam package, written in camelCase beside questions.pdf and
 * the bubbles folder. It names the exam and its scope, the question paper's forms and pages, and
 * one entry per hall file in bubbles.
 */
namespace StudentExamStudio.Services;

public sealed class ExamExchangeManifest
{
    public string ExamId { get; set; } = string.Empty;
    public string ExamName { get; set; } = string.Empty;
    public string SubjectName { get; set; } = string.Empty;
    public string CollegeName { get; set; } = string.Empty;
    public string DepartmentName { get; set; } = string.Empty;
    public string StageName { get; set; } = string.Empty;
    public DateTime ExamDate { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public string QuestionForm { get; set; } = string.Empty;
    /// <summary>
    /// questions.pdf holds the forms one after another, each PagesPerModel pages long.
    /// </summary>
    public int ModelsCount { get; set; }
    public int PagesPerModel { get; set; }
    public int StudentCount { get; set; }
    public List<ExamExchangeHall> Halls { get; set; } = new();
}

/// <summary>
/// FileName is the hall's answer-sheet PDF inside the package's bubbles folder.
/// </summary>
public sealed class ExamExchangeHall
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public int StudentCount { get; set; }
}
