/*
 * AppStorage as MainViewModel uses it: the state saved to the SQLite database under the per-user
 * data folder and loaded back by a new storage, and saves that break a rule refused with the
 * stored state left as it was. One class, so the tests share the database one at a time.
 */
using Microsoft.Data.Sqlite;
using StudentExamStudio.Models;
using StudentExamStudio.Services;
using Xunit;

namespace StudentExamStudio.Tests;

public class StorageTests
{
    [Fact]
    public void SavedStateLoadsBack()
    {
        var state = TestSetup.NewState();
        ExamExchangeService.SynchronizePackets(state.Exams[0], state);
        // A question that could not be measured is stored with infinite scores.
        state.Corrections.Add(new Correction
        {
            Id = "k1", ExamId = state.Exams[0].Id, StudentId = "st2", FormVersion = "B", CorrectCount = 3, Percentage = 38,
            ScanDetails = { new QuestionScanDetail { QuestionNumber = 8, DetectedAnswer = "-", BestScore = float.PositiveInfinity } }
        });
        state.Settings.Scanner.Dpi = 600;
        // A code is optional.
        state.Departments[0].Code = "";

        var storage = new AppStorage();
        storage.Save(state);
        var loaded = new AppStorage().Load();

        Assert.StartsWith(TestSetup.Root, storage.DatabasePath);
        Assert.True(File.Exists(storage.DatabasePath));
        Assert.True(File.Exists(Path.Combine(storage.BackupDirectory, "app-state.last-good.json")));
        Assert.Equal(["S-24008", "S-24010", "S-24011"], loaded.Students.Select(s => s.StudentNumber));
        Assert.Equal(3, loaded.HallAssignments.Count);
        Assert.Equal(8, loaded.Exams[0].Questions.Count);
        Assert.Equal(["A", "B", "C"], loaded.Exams[0].Packets.Select(p => p.FormVersion));
        Assert.Equal(float.PositiveInfinity, loaded.Corrections.Single().ScanDetails.Single().BestScore);
        Assert.Equal(600, loaded.Settings.Scanner.Dpi);
        Assert.Equal("", loaded.Departments[0].Code);
        Assert.Null(storage.LastLoadNotice);
    }

    [Fact]
    public void AnUnreadableStateFileDoesNotStopTheStart()
    {
        var root = TestSetup.NewFolder("damaged");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "data")).FullName, "app-state.json"), "{");

        var storage = new AppStorage(root);
        Assert.Contains("Could not read data", storage.LastLoadNotice);
        Assert.Empty(new AppStorage(root).Load().Students);
    }

    [Fact]
    public void RefusedSavesLeaveTheStoredState()
    {
        var storage = new AppStorage();
        storage.Save(TestSetup.NewState());

        // Validation: a student whose college is unknown.
        var unknownCollege = TestSetup.NewState();
        unknownCollege.Students[0].CollegeId = "nowhere";
        var refused = Assert.Throws<InvalidOperationException>(() => storage.Save(unknownCollege));
        Assert.Contains("Ali Test", refused.Message);

        // The database: a hall assignment left behind by a deleted student fails the foreign key
        // and the whole save rolls back.
        var leftAssignment = TestSetup.NewState();
        leftAssignment.Students.RemoveAll(s => s.Id == "st3");
        leftAssignment.Subjects[0].Name = "Changed";
        Assert.Throws<SqliteException>(() => storage.Save(leftAssignment));

        var loaded = storage.Load();
        Assert.Equal(3, loaded.Students.Count);
        Assert.Equal("c1", loaded.Students[0].CollegeId);
        Assert.Equal("Electronics", loaded.Subjects[0].Name);
        var lastGood = File.ReadAllText(Path.Combine(storage.BackupDirectory, "app-state.last-good.json"));
        Assert.DoesNotContain("nowhere", lastGood);
        Assert.DoesNotContain("Changed", lastGood);

        // The students screen removes the deleted student's assignment with him; then it saves.
        leftAssignment.HallAssignments.RemoveAll(x => x.StudentId == "st3");
        storage.Save(leftAssignment);
        Assert.Equal(["st1", "st2"], storage.Load().Students.Select(s => s.Id));
    }
}
