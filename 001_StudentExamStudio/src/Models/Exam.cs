/*
 * An exam with its scope (subject, college, department, stage), its questions, and one packet per
 * student that fixes the student's exam code, form and hall. DepartmentName and StageName are
 * display values that the exams screen fills in from the ids.
 */
namespace StudentExamStudio.Models;

public sealed class Exam
{
    public string Id { get; set; } = string.Empty;
    public string SubjectId { get; set; } = string.Empty;
    public string CollegeId { get; set; } = string.Empty;
    public string DepartmentId { get; set; } = string.Empty;
    public string StageId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string TeacherName { get; set; } = string.Empty;
    public DateTime ExamDate { get; set; }
    public string Term { get; set; } = string.Empty;
    public string Side { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
    public string QuestionForm { get; set; } = string.Empty;
    public int DurationMinutes { get; set; }
    public int QuestionCount { get; set; }
    /// <summary>
    /// No screen sets it, so a new exam takes its creation time here; the exam list sorts by it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string Notes { get; set; } = string.Empty;
    public List<ExamQuestion> Questions { get; set; } = new();
    public List<ExamPacket> Packets { get; set; } = new();
    public string DepartmentName { get; set; } = string.Empty;
    public string StageName { get; set; } = string.Empty;
}

public sealed class ExamQuestion
{
    public int Number { get; set; }
    public string Text { get; set; } = string.Empty;
    public string OptionA { get; set; } = string.Empty;
    public string OptionB { get; set; } = string.Empty;
    public string OptionC { get; set; } = string.Empty;
    public string OptionD { get; set; } = string.Empty;
    public string OptionE { get; set; } = string.Empty;
    public string CorrectOption { get; set; } = string.Empty;
}

/// <summary>
/// Packets are created without an id when an exam is first filled, so each takes a new one here.
/// </summary>
public sealed class ExamPacket
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string StudentId { get; set; } = string.Empty;
    public string ExamCode { get; set; } = string.Empty;
    public string FormVersion { get; set; } = string.Empty;
    public string HallId { get; set; } = string.Empty;
    public string HallName { get; set; } = string.Empty;
}
