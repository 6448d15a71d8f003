/*
 * Marks a student as "Second Round" or "Repeater" for one subject; exams for those audiences take
 * only the students marked so.
 */
namespace StudentExamStudio.Models;

public sealed class SubjectRetake
{
    public string Id { get; set; } = string.Empty;
    public string SubjectId { get; set; } = string.Empty;
    public string StudentId { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}
