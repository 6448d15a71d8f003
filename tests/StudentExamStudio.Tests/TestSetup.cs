/*
 * Points the per-user data folder of this process (storage and the exam exchange) at a temporary
 * folder, and builds the small school the tests share: one college, department, stage and
 * subject, three students in two halls, and an exam of eight questions.
 */
using System.Runtime.CompilerServices;
using PdfSharp.Pdf.IO;
using StudentExamStudio.Models;

namespace StudentExamStudio.Tests;

public static class TestSetup
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cmark-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void UseTemporaryFolders()
    {
        // The folder must exist: otherwise GetFolderPath gives an empty path here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
    }

    /// <summary>
    /// A new empty folder under the temporary root.
    /// </summary>
    public static string NewFolder(string name)
        => Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..6])).FullName;

    public static int PageCount(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return document.PageCount;
    }

    /// <summary>
    /// Students S-24008 and S-24010 sit in Hall A, S-24011 in Hall B; in student-number order the
    /// exam gives them forms A, B and C.
    /// </summary>
    public static AppState NewState()
    {
        var state = AppState.CreateDefault();
        state.Settings.UniversityName = "Test University";
        state.Colleges.Add(new College { Id = "c1", Name = "Engineering", Code = "ENG" });
        state.Departments.Add(new Department { Id = "d1", CollegeId = "c1", Name = "Biomedical", Code = "BME" });
        state.Stages.Add(new Stage { Id = "s2", DepartmentId = "d1", Name = "Stage 2", Level = 2 });
        state.Subjects.Add(new Subject { Id = "sub1", DepartmentId = "d1", StageId = "s2", Name = "Electronics", Code = "ELE", Term = "First Term" });
        state.Halls.Add(new Hall { Id = "hA", Name = "Hall A", Rows = 5, Columns = 5, Capacity = 25 });
        state.Halls.Add(new Hall { Id = "hB", Name = "Hall B", Rows = 5, Columns = 5, Capacity = 25 });
        foreach (var (id, number, first, hall) in new[] { ("st1", "S-24008", "Ali", "hA"), ("st2", "S-24010", "Sara", "hA"), ("st3", "S-24011", "Omar", "hB") })
        {
            state.Students.Add(new Student { Id = id, FirstName = first, LastName = "Test", StudentNumber = number, CollegeId = "c1", DepartmentId = "d1", StageId = "s2" });
            state.HallAssignments.Add(new HallAssignment { StudentId = id, HallId = hall, HallName = hall == "hA" ? "Hall A" : "Hall B", AssignedAt = DateTime.Now });
        }

        var exam = new Exam
        {
            Id = Guid.NewGuid().ToString(), SubjectId = "sub1", CollegeId = "c1", DepartmentId = "d1", StageId = "s2",
            Title = "Midterm", TeacherName = "Lina Karim", ExamDate = new DateTime(2025, 1, 15, 9, 0, 0), Term = "First Term",
            Side = "Final", Audience = "All Active", DurationMinutes = 60, QuestionCount = 8
        };
        for (var n = 1; n <= 8; n++)
            exam.Questions.Add(new ExamQuestion { Number = n, Text = $"Question text {n}", OptionA = $"{n}a", OptionB = $"{n}b", OptionC = $"{n}c", OptionD = $"{n}d", CorrectOption = "ABCD"[n % 4].ToString() });
        state.Exams.Add(exam);
        return state;
    }
}
