/*
 * A student with names, number, contact details, gender, study type and status, and the ids of
 * the college, department and stage he belongs to. DepartmentName and StageName are display
 * values that the screens fill in from those ids. Gender, StudyType and StudentStatus hold the
 * allowed values of the matching text fields.
 */
namespace StudentExamStudio.Models;

public sealed class Student
{
    public string Id { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string MiddleName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string StudentNumber { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string? Email { get; set; }
    /// <summary>
    /// Gender, study type and status start at the values a new student's form starts with.
    /// </summary>
    public string Gender { get; set; } = Models.Gender.Male;
    public string StudyType { get; set; } = Models.StudyType.Morning;
    public string Status { get; set; } = StudentStatus.Active;
    public string CollegeId { get; set; } = string.Empty;
    public string DepartmentId { get; set; } = string.Empty;
    public string StageId { get; set; } = string.Empty;
    public string DepartmentName { get; set; } = string.Empty;
    public string StageName { get; set; } = string.Empty;

    /// <summary>
    /// The non-blank name parts joined by single spaces, so a missing middle name leaves no gap.
    /// </summary>
    public string FullName => string.Join(" ", new[] { FirstName, MiddleName, LastName }
        .Where(x => !string.IsNullOrWhiteSpace(x))
        .Select(x => x.Trim()));
}

public static class Gender
{
    public const string Male = "Male";
    public const string Female = "Female";
}

public static class StudyType
{
    public const string Morning = "Morning";
    public const string Evening = "Evening";
}

public static class StudentStatus
{
    public const string Active = "Active";
    public const string Inactive = "Inactive";
    public const string Graduated = "Graduated";
    public const string Withdrawn = "Withdrawn";
}
