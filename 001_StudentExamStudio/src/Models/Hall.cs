/*
 * An exam hall with its seating grid and capacity, and the assignment of one student to a hall.
 * A student has at most one assignment; it keeps the hall's name beside its id.
 */
namespace StudentExamStudio.Models;

/// <summary>
/// The halls screen adds halls without an id, so each takes a new one here; assignments refer to
/// it.
/// </summary>
public sealed class Hall
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public int Rows { get; set; }
    public int Columns { get; set; }
    public int Capacity { get; set; }
    public string Building { get; set; } = string.Empty;
    public string Floor { get; set; } = string.Empty;
    public string DoorDirection { get; set; } = string.Empty;
    public string? Notes { get; set; }
}

public sealed class HallAssignment
{
    public string StudentId { get; set; } = string.Empty;
    public string HallId { get; set; } = string.Empty;
    public string HallName { get; set; } = string.Empty;
    public DateTime AssignedAt { get; set; }
}
