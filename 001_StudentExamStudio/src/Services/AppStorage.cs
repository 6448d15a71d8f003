/*
 * Stores the application state in a database file under a per-user data folder and mirrors every
 * accepted save into a last-good JSON copy in a backups folder. On construction, an older JSON
 * state file and backups found beside the executable are copied into the new folders, and that
 * JSON is imported into the database once, while it is still empty. Loading falls back from the
 * database to the last-good copy and then to a default state, leaving a message in LastLoadNotice.
 * Saves, restores and imports all pass through one validation that rejects students lacking known
 * college, department and stage ids. Every JSON file is written through AtomicFile's
 * temp-then-replace routine.
 */
namespace StudentExamStudio.Services;

using System.Text.Json;
using StudentExamStudio.Models;

public sealed class AppStorage
{
    private readonly SqliteAppStateStore _database;

    public string BaseDir { get; }
    public string DatabasePath { get; }
    public string DataDirectory { get; set; }
    public string BackupDirectory { get; set; }
    /// <summary>
    /// Set when legacy migration or loading falls back; nothing in this class clears it, so it
    /// keeps the latest message.
    /// </summary>
    public string? LastLoadNotice { get; private set; }

    public AppStorage() : this(null) { }

    // test seam: pass a root folder to isolate storage
    internal AppStorage(string? applicationRoot)
    {
        var root = applicationRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Corvus", "CMark");
        BaseDir = Path.Combine(root, "data");
        DataDirectory = BaseDir;
        DatabasePath = Path.Combine(DataDirectory, "cmark.db");
        BackupDirectory = Path.Combine(root, "backups");

        // The folders must exist before migration copies files into them and before the database
        // file is opened inside DataDirectory.
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(BackupDirectory);
        // Runs before the store is created so a legacy app-state.json is already in DataDirectory
        // when MigrateJsonStateToDatabase looks for it.
        MigrateLegacyData();
        _database = new SqliteAppStateStore(DatabasePath);
        MigrateJsonStateToDatabase();
    }

    public bool AutoBackup { get; set; } = true;
    public int AutoBackupIntervalDays { get; set; } = 7;

    private void MigrateJsonStateToDatabase()
    {
        // Runs only while the database is empty, so an existing database is never overwritten by
        // JSON files.
        if (_database.HasState()) return;
        var sourcePath = Path.Combine(DataDirectory, "app-state.json");
        var backupPath = Path.Combine(BackupDirectory, "app-state.last-good.json");
        // Prefers the primary JSON file, then the last-good copy, then a default state, so the
        // first database save always has some state; a file that cannot be read also gives the
        // default state, and is still renamed below so the next start does not fail on it again.
        AppState state;
        try
        {
            state = File.Exists(sourcePath)
                ? DeserializeState(sourcePath)
                : File.Exists(backupPath)
                    ? DeserializeState(backupPath)
                    : AppState.CreateDefault();
        }
        catch (Exception ex)
        {
            LastLoadNotice = $"Could not read data. A new database was created.\nError: {ex.Message}";
            state = AppState.CreateDefault();
        }
        _database.Save(state);
        // Renaming keeps the imported file on disk but moves it off the path that this migration
        // and MigrateLegacyData check.
        if (File.Exists(sourcePath)) File.Move(sourcePath, sourcePath + ".migrated", overwrite: true);
    }

    private void MigrateLegacyData()
    {
        try
        {
            var primaryPath = Path.Combine(DataDirectory, "app-state.json");
            var legacyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "app-state.json");
            // Copies only when no primary file exists, so newer data in DataDirectory is never
            // replaced by the legacy copy.
            if (!File.Exists(primaryPath) && File.Exists(legacyPath))
            {
                File.Copy(legacyPath, primaryPath);
                // The result is discarded; parsing only checks that the copied file is readable,
                // and any failure lands in the catch below.
                DeserializeState(primaryPath);
            }

            var legacyBackupRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backups");
            // Legacy backups are copied only into an empty backup folder, and overwrite: false
            // keeps any file already there.
            if (Directory.Exists(legacyBackupRoot) && !Directory.EnumerateFiles(BackupDirectory).Any())
                foreach (var backup in Directory.EnumerateFiles(legacyBackupRoot, "*.json"))
                    File.Copy(backup, Path.Combine(BackupDirectory, Path.GetFileName(backup)),
                        overwrite: false);
        }
        catch (Exception ex)
        {
            LastLoadNotice = $"Legacy data migration could not be completed.\nError: {ex.Message}";
        }
    }

    public AppState Load()
    {
        try
        {
            return _database.Load();
        }
        catch (Exception ex)
        {
            try
            {
                var lastGood = Path.Combine(BackupDirectory, "app-state.last-good.json");
                if (File.Exists(lastGood))
                {
                    // Set before parsing; if parsing fails, the message below replaces it.
                    LastLoadNotice = $"Data corruption detected. Restored from backup:\n{lastGood}";
                    var restored = DeserializeState(lastGood);
                    // Writes the recovered state back so the next Load reads it from the database.
                    _database.Save(restored);
                    return restored;
                }
            }
            catch { }

            // Reports the original database error, not the backup error; the default state is
            // returned without being saved.
            LastLoadNotice = $"Could not read data. A new database was created.\nError: {ex.Message}";
            return AppState.CreateDefault();
        }
    }

    public void Save(AppState state)
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(BackupDirectory);
        // Validation comes first, so an invalid state reaches neither the database nor the
        // last-good file.
        ValidateStateBeforeSave(state);
        var json = JsonSerializer.Serialize(state, AppJson.Options);
        _database.Save(state);
        // Written only after the database save returns, so the last-good copy matches the last
        // state the database accepted.
        AtomicFile.WriteAllText(Path.Combine(BackupDirectory, "app-state.last-good.json"), json);
    }

    private static void ValidateStateBeforeSave(AppState state)
    {
        // Ids match case-insensitively, so a student with CollegeId "c1" passes when a college has
        // Id "C1".
        var colleges = state.Colleges.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var departments = state.Departments.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var stages = state.Stages.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var invalid = state.Students.FirstOrDefault(s =>
            string.IsNullOrWhiteSpace(s.CollegeId) ||
            string.IsNullOrWhiteSpace(s.DepartmentId) ||
            string.IsNullOrWhiteSpace(s.StageId) ||
            !colleges.Contains(s.CollegeId) ||
            !departments.Contains(s.DepartmentId) ||
            !stages.Contains(s.StageId));
        if (invalid != null)
        {
            // Falls back to the student number when the name is blank, so the error message still
            // identifies the student.
            var name = string.IsNullOrWhiteSpace(invalid.FullName) ? invalid.StudentNumber : invalid.FullName;
            throw new InvalidOperationException($"Student '{name}' is missing a valid college, department, or stage. Please edit the student and select all academic fields before saving.");
        }
    }

    public string CreateBackup(AppState state)
    {
        // Names have one-second resolution, so two backups within the same second share a name and
        // the later replaces the earlier.
        var fileName = $"backup_{DateTime.Now:yyyyMMdd_HHmmss}.json";
        var path = Path.Combine(BackupDirectory, fileName);
        // Writes only the file: no validation, and neither the database nor the last-good copy
        // changes.
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(state, AppJson.Options));
        return path;
    }

    public void RestoreBackup(string path)
    {
        var state = DeserializeState(path);
        // Goes through Save, so a backup with an invalid student throws and leaves the current
        // data unchanged.
        Save(state);
    }

    public void ExportState(AppState state, string path)
        => AtomicFile.WriteAllText(path, JsonSerializer.Serialize(state, AppJson.Options));

    public void ImportState(string path)
    {
        var state = DeserializeState(path);
        // Same path as RestoreBackup: parse, then validate and store through Save.
        Save(state);
    }

    public void OpenFolder(string path)
    {
        // Creating the folder first lets the shell open a path that did not exist yet.
        Directory.CreateDirectory(path);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    private static AppState DeserializeState(string path)
    {
        var json = File.ReadAllText(path);
        // An empty or whitespace file gets its own message instead of a JSON parse error.
        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidDataException("Data file is empty.");
        // A file holding only the JSON literal null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<AppState>(json, AppJson.Options)
               ?? throw new InvalidDataException("Failed to read data.");
    }

    private static class AppJson
    {
        public static readonly JsonSerializerOptions Options = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
        };
    }
}

internal static class AtomicFile
{
    public static void WriteAllText(string path, string content)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("The target file has no directory.");
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target's own directory so the final move or replace stays
        // on one volume; the GUID keeps concurrent writers apart.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporary, content, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                stream.Flush(flushToDisk: true);
            // File.Replace needs an existing target, so a first write moves the temporary file
            // into place instead.
            if (File.Exists(fullPath))
                File.Replace(temporary, fullPath, destinationBackupFileName: null, ignoreMetadataErrors: true);
            else
                File.Move(temporary, fullPath);
        }
        finally
        {
            // After a successful replace or move the temporary name is gone; this removes it only
            // when an earlier step threw.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Follows the same temp-then-replace steps as WriteAllText, with asynchronous writing.
    /// </summary>
    public static async Task WriteAllTextAsync(string path, string content)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("The target file has no directory.");
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporary, content, new System.Text.UTF8Encoding(false));
            await using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await stream.FlushAsync();
                stream.Flush(flushToDisk: true);
            }
            if (File.Exists(fullPath))
                File.Replace(temporary, fullPath, destinationBackupFileName: null, ignoreMetadataErrors: true);
            else
                File.Move(temporary, fullPath);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
