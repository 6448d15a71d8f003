/*
 * Persists an AppState snapshot to a SQLite file and rebuilds it from there. Constructing the
 * store ensures the schema exists through Migrate. Save then wipes every entity table and
 * re-inserts each list inside one transaction, writing a few columns for keys, constraints and
 * indexes plus the whole object as a JSON payload. Load reads only the payload columns back, in
 * insertion order, along with the settings JSON from the single app_metadata row. Every public
 * call opens its own connection through Open, so no connection is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using StudentExamStudio.Models;

namespace StudentExamStudio.Services;

/// <summary>
/// SQLite authority with transactional migration and one payload contract. JSON payloads preserve the
/// exact fields the UI models already understand, while indexed columns enable domain-scoped queries.
/// </summary>
internal sealed class SqliteAppStateStore
{
    /// <summary>
    /// Shared by reading and writing; case-insensitive matching lets payloads load even when the
    /// property casing in the stored JSON differs from the models.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Migrate skips all work when the highest version recorded in schema_migrations is at least
    /// this value; raising it makes the next construction re-run the table script and record the
    /// new number.
    /// </summary>
    private const int CurrentSchemaVersion = 2;
    private readonly string _connectionString;

    public SqliteAppStateStore(string databasePath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true,
            Pooling = false
        }.ToString();
        // Running the migration here means every instance has its tables before HasState, Load or
        // Save is called.
        Migrate();
    }

    public bool HasState()
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // Only Save writes the metadata row, so this returns false for a freshly created database
        // even though its tables exist.
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM app_metadata WHERE id = 1);";
        return Convert.ToInt32(command.ExecuteScalar()) == 1;
    }

    public AppState Load()
    {
        using SqliteConnection connection = Open();
        // Each list comes straight from the payload JSON; the indexed columns are never read back.
        AppState state = new()
        {
            Colleges = ReadPayloads<College>(connection, "colleges"),
            Departments = ReadPayloads<Department>(connection, "departments"),
            Stages = ReadPayloads<Stage>(connection, "stages"),
            Subjects = ReadPayloads<Subject>(connection, "subjects"),
            Students = ReadPayloads<Student>(connection, "students"),
            Exams = ReadPayloads<Exam>(connection, "exams"),
            Corrections = ReadPayloads<Correction>(connection, "corrections"),
            Halls = ReadPayloads<Hall>(connection, "halls"),
            HallAssignments = ReadPayloads<HallAssignment>(connection, "hall_assignments"),
            SubjectRetakes = ReadPayloads<SubjectRetake>(connection, "subject_retakes")
        };
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT settings_json FROM app_metadata WHERE id = 1;";
        string? settingsJson = command.ExecuteScalar() as string;
        // A missing row, a blank value or JSON that deserializes to null all fall back to default
        // settings instead of failing.
        state.Settings = string.IsNullOrWhiteSpace(settingsJson)
            ? new AppSettings()
            : JsonSerializer.Deserialize<AppSettings>(settingsJson, JsonOptions) ?? new AppSettings();
        return state;
    }

    public void Save(AppState state)
    {
        using SqliteConnection connection = Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        // Deferring foreign key checks to commit lets the wipe and reload pass through states
        // where a child row briefly has no parent; any violation still present at commit makes the
        // commit fail.
        Execute(connection, transaction, "PRAGMA defer_foreign_keys = ON;");
        // Children are deleted before their parents, and halls is cleared last because only
        // hall_assignments points at it.
        foreach (string table in new[] { "hall_assignments", "corrections", "subject_retakes", "exams", "students", "subjects", "stages", "departments", "colleges", "halls" })
            Execute(connection, transaction, $"DELETE FROM {table};");

        // Inserts run parents first (colleges, departments, stages, subjects, students, halls),
        // then the rows that refer to them. Each lambda's value order must match the column list
        // that InsertPayloads picks for the table.
        InsertPayloads(connection, transaction, "colleges", state.Colleges, x => new object?[] { x.Id, x.Name, x.Code });
        InsertPayloads(connection, transaction, "departments", state.Departments, x => new object?[] { x.Id, x.CollegeId, x.Name, x.Code });
        InsertPayloads(connection, transaction, "stages", state.Stages, x => new object?[] { x.Id, x.DepartmentId, x.Name, x.Level });
        InsertPayloads(connection, transaction, "subjects", state.Subjects, x => new object?[] { x.Id, x.DepartmentId, x.StageId, x.Name, x.Code });
        InsertPayloads(connection, transaction, "students", state.Students, x => new object?[] { x.Id, x.StudentNumber, x.CollegeId, x.DepartmentId, x.StageId, x.Status });
        InsertPayloads(connection, transaction, "halls", state.Halls, x => new object?[] { x.Id, x.Name, x.Capacity });
        // Dates use the round-trip "O" format, so the stored text keeps full precision and offset.
        InsertPayloads(connection, transaction, "exams", state.Exams, x => new object?[] { x.Id, x.SubjectId, x.CollegeId, x.DepartmentId, x.StageId, x.ExamDate.ToString("O") });
        InsertPayloads(connection, transaction, "corrections", state.Corrections, x => new object?[] { x.Id, x.ExamId, x.StudentId, x.UpdatedAt.ToString("O") });
        InsertPayloads(connection, transaction, "hall_assignments", state.HallAssignments, x => new object?[] { x.StudentId, x.HallId, x.AssignedAt.ToString("O") });
        InsertPayloads(connection, transaction, "subject_retakes", state.SubjectRetakes, x => new object?[] { x.Id, x.SubjectId, x.StudentId, x.Type });

        using SqliteCommand meta = connection.CreateCommand();
        meta.Transaction = transaction;
        // The CHECK(id = 1) on app_metadata keeps a single row; the upsert creates it on the first
        // save and overwrites it afterwards.
        meta.CommandText = "INSERT INTO app_metadata(id, settings_json, updated_utc)\nVALUES(1, $settings, $updated)\nON CONFLICT(id) DO UPDATE SET\n    settings_json = excluded.settings_json,\n    updated_utc = excluded.updated_utc;";
        meta.Parameters.AddWithValue("$settings", JsonSerializer.Serialize(state.Settings, JsonOptions));
        meta.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        meta.ExecuteNonQuery();
        // If any insert throws before this point, the transaction is disposed uncommitted and
        // rolled back, leaving the previous snapshot intact.
        transaction.Commit();
    }

    private void Migrate()
    {
        using SqliteConnection connection = Open();
        // The version table is created outside the transaction so that its maximum can be read
        // before deciding whether to migrate.
        Execute(connection, null, "CREATE TABLE IF NOT EXISTS schema_migrations(\n    version INTEGER PRIMARY KEY,\n    applied_utc TEXT NOT NULL\n);");
        using SqliteCommand current = connection.CreateCommand();
        current.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_migrations;";
        if (Convert.ToInt32(current.ExecuteScalar()) >= CurrentSchemaVersion) return;

        using SqliteTransaction transaction = connection.BeginTransaction();
        // Every table uses IF NOT EXISTS, so re-running the script on a database that already has
        // some tables only adds the missing ones and never alters existing columns. Replace
        // normalizes the line endings in the verbatim script.
        Execute(connection, transaction, @"CREATE TABLE IF NOT EXISTS app_metadata(
    id INTEGER PRIMARY KEY CHECK(id = 1),
    settings_json TEXT NOT NULL,
    updated_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS colleges(
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL CHECK(length(trim(name)) > 0),
    code TEXT NOT NULL,
    payload TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS departments(
    id TEXT PRIMARY KEY,
    college_id TEXT NOT NULL REFERENCES colleges(id) ON DELETE RESTRICT,
    name TEXT NOT NULL CHECK(length(trim(name)) > 0),
    code TEXT NOT NULL,
    payload TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS stages(
    id TEXT PRIMARY KEY,
    department_id TEXT NOT NULL REFERENCES departments(id) ON DELETE RESTRICT,
    name TEXT NOT NULL CHECK(length(trim(name)) > 0),
    level INTEGER NOT NULL CHECK(level > 0),
    payload TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS subjects(
    id TEXT PRIMARY KEY,
    department_id TEXT NOT NULL REFERENCES departments(id) ON DELETE RESTRICT,
    stage_id TEXT NOT NULL REFERENCES stages(id) ON DELETE RESTRICT,
    name TEXT NOT NULL CHECK(length(trim(name)) > 0),
    code TEXT NOT NULL,
    payload TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS students(
    id TEXT PRIMARY KEY,
    student_number TEXT NOT NULL,
    college_id TEXT NOT NULL REFERENCES colleges(id) ON DELETE RESTRICT,
    department_id TEXT NOT NULL REFERENCES departments(id) ON DELETE RESTRICT,
    stage_id TEXT NOT NULL REFERENCES stages(id) ON DELETE RESTRICT,
    status TEXT NOT NULL,
    payload TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS halls(
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL CHECK(length(trim(name)) > 0),
    capacity INTEGER NOT NULL CHECK(capacity >= 0),
    payload TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS exams(
    id TEXT PRIMARY KEY,
    subject_id TEXT REFERENCES subjects(id) ON DELETE RESTRICT,
    college_id TEXT REFERENCES colleges(id) ON DELETE RESTRICT,
    department_id TEXT REFERENCES departments(id) ON DELETE RESTRICT,
    stage_id TEXT REFERENCES stages(id) ON DELETE RESTRICT,
    exam_date TEXT NOT NULL,
    payload TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS corrections(
    id TEXT PRIMARY KEY,
    exam_id TEXT NOT NULL REFERENCES exams(id) ON DELETE CASCADE,
    student_id TEXT NOT NULL REFERENCES students(id) ON DELETE RESTRICT,
    updated_at TEXT NOT NULL,
    payload TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS hall_assignments(
    student_id TEXT PRIMARY KEY REFERENCES students(id) ON DELETE CASCADE,
    hall_id TEXT NOT NULL REFERENCES halls(id) ON DELETE CASCADE,
    assigned_at TEXT NOT NULL,
    payload TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS subject_retakes(
    id TEXT PRIMARY KEY,
    subject_id TEXT NOT NULL REFERENCES subjects(id) ON DELETE CASCADE,
    student_id TEXT NOT NULL REFERENCES students(id) ON DELETE CASCADE,
    type TEXT NOT NULL,
    payload TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_students_number ON students(student_number);
CREATE UNIQUE INDEX IF NOT EXISTS ux_subject_retakes_subject_student ON subject_retakes(subject_id, student_id);
CREATE INDEX IF NOT EXISTS ix_students_scope ON students(college_id, department_id, stage_id, status);
CREATE INDEX IF NOT EXISTS ix_exams_scope_date ON exams(stage_id, subject_id, exam_date);
CREATE INDEX IF NOT EXISTS ix_corrections_exam_student ON corrections(exam_id, student_id);
CREATE INDEX IF NOT EXISTS ix_assignments_hall ON hall_assignments(hall_id);".Replace("\r\n", "\n"));
        using SqliteCommand migration = connection.CreateCommand();
        migration.Transaction = transaction;
        // The version is recorded in the same transaction as the tables, so a failed script leaves
        // no version row and is retried on the next start.
        migration.CommandText = "INSERT INTO schema_migrations(version, applied_utc) VALUES($version, $utc);";
        migration.Parameters.AddWithValue("$version", CurrentSchemaVersion);
        migration.Parameters.AddWithValue("$utc", DateTimeOffset.UtcNow.ToString("O"));
        migration.ExecuteNonQuery();
        transaction.Commit();
    }

    private SqliteConnection Open()
    {
        SqliteConnection connection = new(_connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // journal_mode WAL persists in the file, but foreign_keys and busy_timeout apply per
        // connection; the timeout makes a locked database wait up to 5000 ms before raising a busy
        // error.
        command.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL; PRAGMA busy_timeout = 5000;";
        command.ExecuteNonQuery();
        return connection;
    }

    private static List<T> ReadPayloads<T>(SqliteConnection connection, string table)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Ordering by rowid returns rows in the order Save inserted them, which follows list
        // order, so a reload keeps the lists in their saved order.
        command.CommandText = $"SELECT payload FROM {table} ORDER BY rowid;";
        using SqliteDataReader reader = command.ExecuteReader();
        List<T> items = new();
        while (reader.Read())
        {
            T? item = JsonSerializer.Deserialize<T>(reader.GetString(0), JsonOptions);
            // A payload of JSON null deserializes to null and is skipped instead of being added.
            if (item != null) items.Add(item);
        }
        return items;
    }

    private static void InsertPayloads<T>(SqliteConnection connection, SqliteTransaction transaction, string table,
        IEnumerable<T> items, Func<T, object?[]> columns)
    {
        // Column names for each table line up with the value positions in the caller's lambda, and
        // payload is appended after them. Only the fixed names used by Save are accepted; any
        // other table name throws before any row is written.
        string[] names = table switch
        {
            "colleges" => new[] { "id", "name", "code" },
            "departments" => new[] { "id", "college_id", "name", "code" },
            "stages" => new[] { "id", "department_id", "name", "level" },
            "subjects" => new[] { "id", "department_id", "stage_id", "name", "code" },
            "students" => new[] { "id", "student_number", "college_id", "department_id", "stage_id", "status" },
            "halls" => new[] { "id", "name", "capacity" },
            "exams" => new[] { "id", "subject_id", "college_id", "department_id", "stage_id", "exam_date" },
            "corrections" => new[] { "id", "exam_id", "student_id", "updated_at" },
            "hall_assignments" => new[] { "student_id", "hall_id", "assigned_at" },
            "subject_retakes" => new[] { "id", "subject_id", "student_id", "type" },
            _ => throw new InvalidOperationException($"Unknown table {table}.")
        };
        foreach (T item in items)
        {
            object?[] values = columns(item);
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            string parameters = string.Join(", ", names.Select((_, i) => $"$p{i}"));
            // For colleges this builds "INSERT INTO colleges(id, name, code, payload) VALUES($p0,
            // $p1, $p2, $payload);".
            command.CommandText = $"INSERT INTO {table}({string.Join(", ", names)}, payload) VALUES({parameters}, $payload);";
            // A blank reference id is stored as NULL (no reference); other blank text stays blank.
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue($"$p{i}", values[i] is string s && string.IsNullOrWhiteSpace(s) && names[i].EndsWith("_id") ? DBNull.Value : values[i] ?? DBNull.Value);
            command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(item, JsonOptions));
            command.ExecuteNonQuery();
        }
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        // A null transaction runs the command in autocommit mode, as Migrate does for the version
        // table.
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
