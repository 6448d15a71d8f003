/*
 * The whole application state that storage loads and saves in one piece: the academic lists,
 * students, halls and their assignments, retakes, exams with their packets, corrections and the
 * settings. Every list starts empty and the settings start at their defaults.
 */
namespace StudentExamStudio.Models;

public sealed class AppState
{
    public List<College> Colleges { get; set; } = new();
    public List<Department> Departments { get; set; } = new();
    public List<Stage> Stages { get; set; } = new();
    public List<Subject> Subjects { get; set; } = new();
    public List<Student> Students { get; set; } = new();
    public List<Exam> Exams { get; set; } = new();
    public List<Correction> Corrections { get; set; } = new();
    public List<Hall> Halls { get; set; } = new();
    public List<HallAssignment> HallAssignments { get; set; } = new();
    public List<SubjectRetake> SubjectRetakes { get; set; } = new();
    public AppSettings Settings { get; set; } = new();

    public static AppState CreateDefault() => new();

    /// <summary>
    /// Removes the student's packet from every exam.
    /// </summary>
    public void RemoveExamPacketsForStudent(string studentId)
    {
        foreach (var exam in Exams)
            exam.Packets.RemoveAll(p => p.StudentId == studentId);
    }
}
