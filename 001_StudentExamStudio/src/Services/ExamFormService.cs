/*
 * Builds the questions for one exam form: it clones and orders the stored questions, fills missing
 * numbers with placeholders, then either keeps that order for form A or shuffles questions and
 * choices with seeded generators. The answer-key helpers rebuild the same form and read the moved
 * correct letter from it. Because every seed is hashed from the exam id, the form and a scope
 * string, the same inputs always give the same layout.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using StudentExamStudio.Models;

namespace StudentExamStudio.Services;

/// <summary>
/// Produces deterministic exam form variants. Form A is the canonical exam;
/// B/C/D are stable permutations of questions and of each question's options.
/// The correct letter is recomputed from the shuffled option positions, so grading and the
/// displayed answer key remain correct across every variant.
/// </summary>
public static class ExamFormService
{
    private static readonly string[] Forms = { "A", "B", "C", "D" };
    private static readonly string[] Options = { "A", "B", "C", "D" };

    /// <summary>
    /// Returns new clones, so the shuffling and renumbering never change exam.Questions.
    /// </summary>
    public static IReadOnlyList<ExamQuestion> GetQuestions(Exam exam, string? formVersion)
    {
        var form = NormalizeForm(formVersion);
        // CloneQuestion turns a blank or out-of-range CorrectOption into "-", which the check
        // below then rejects.
        var canonical = exam.Questions.OrderBy(x => x.Number).Select(CloneQuestion).ToList();
        var expectedCount = GetQuestionCount(exam);

        var invalid = canonical.FirstOrDefault(x => !Options.Contains(x.CorrectOption));
        if (invalid != null) throw new InvalidDataException($"Question {invalid.Number} has an invalid correct option. Only A, B, C, and D are allowed.");

        // An exam with no questions gets expectedCount placeholders, each with "A" as its answer.
        if (canonical.Count == 0)
        {
            canonical = Enumerable.Range(1, expectedCount)
                .Select(number => new ExamQuestion { Number = number, Text = $"Question {number}", CorrectOption = "A" })
                .ToList();
        }
        else if (canonical.Count < expectedCount)
        {
            var existing = canonical.Select(q => q.Number).ToHashSet();
            for (var number = 1; number <= expectedCount; number++)
            {
                if (!existing.Contains(number))
                    canonical.Add(new ExamQuestion { Number = number, Text = $"Question {number}", CorrectOption = "A" });
            }
            canonical = canonical.OrderBy(q => q.Number).ToList();
        }

        if (form == "A") return Renumber(canonical);

        var questionRandom = CreateRandom(exam.Id, form, "questions");
        Shuffle(canonical, questionRandom);
        for (var i = 0; i < canonical.Count; i++)
        {
            // The seed uses the question's canonical number, read before Renumber runs, so a
            // question's choice order depends on which question it is, not on where it lands.
            canonical[i] = ShuffleOptions(canonical[i], CreateRandom(exam.Id, form, $"options:{canonical[i].Number}"));
        }

        return Renumber(canonical);
    }

    /// <summary>
    /// Rebuilds the whole form on every call and returns "-" when no question has that displayed
    /// number.
    /// </summary>
    public static string GetCorrectAnswer(Exam exam, string? formVersion, int displayedQuestionNumber)
    {
        var question = GetQuestions(exam, formVersion).FirstOrDefault(x => x.Number == displayedQuestionNumber);
        return NormalizeAnswer(question?.CorrectOption);
    }

    /// <summary>
    /// A missing question gives "A", while a stored answer that is not A to D gives "-".
    /// </summary>
    public static string GetStoredCorrectAnswer(Exam exam, int questionNumber)
    {
        var question = exam.Questions.OrderBy(x => x.Number).FirstOrDefault(x => x.Number == questionNumber);
        return question == null ? "A" : NormalizeAnswer(question.CorrectOption);
    }

    /// <summary>
    /// Null, blank or unknown form names all fall back to "A".
    /// </summary>
    public static string NormalizeForm(string? value)
    {
        var normalized = value?.Trim().ToUpperInvariant() ?? "A";
        return Forms.Contains(normalized) ? normalized : "A";
    }

    /// <summary>
    /// Takes the largest of the declared count, the actual count and the highest number, with a
    /// minimum of 1; for example, QuestionCount 10 and 8 questions numbered up to 12 give 12.
    /// </summary>
    private static int GetQuestionCount(Exam exam)
    {
        var count = Math.Max(exam.QuestionCount, exam.Questions.Count);
        if (exam.Questions.Count > 0)
            count = Math.Max(count, exam.Questions.Max(q => q.Number));
        return Math.Max(1, count);
    }

    /// <summary>
    /// The correct letter becomes the new position of its original label; if the shuffle gives C,
    /// A, D, B and the answer was A, index 1 makes it "B". OptionE is never shuffled.
    /// </summary>
    private static ExamQuestion ShuffleOptions(ExamQuestion question, Random random)
    {
        var options = new List<(string Label, string Text)>
        {
            ("A", question.OptionA), ("B", question.OptionB), ("C", question.OptionC), ("D", question.OptionD)
        };
        Shuffle(options, random);
        var originalCorrect = NormalizeAnswer(question.CorrectOption);
        var correctIndex = options.FindIndex(x => x.Label == originalCorrect);
        if (correctIndex < 0)
            throw new InvalidDataException($"Question {question.Number} has an invalid correct option.");
        var newCorrect = Options[correctIndex];
        return new ExamQuestion
        {
            Number = question.Number,
            Text = question.Text,
            OptionA = options[0].Text,
            OptionB = options[1].Text,
            OptionC = options[2].Text,
            OptionD = options[3].Text,
            OptionE = question.OptionE,
            CorrectOption = newCorrect
        };
    }

    /// <summary>
    /// Mutates the list in place and numbers it 1..n in its current order.
    /// </summary>
    private static List<ExamQuestion> Renumber(List<ExamQuestion> questions)
    {
        for (var i = 0; i < questions.Count; i++) questions[i].Number = i + 1;
        return questions;
    }

    private static ExamQuestion CloneQuestion(ExamQuestion source) => new()
    {
        Number = source.Number,
        Text = source.Text,
        OptionA = source.OptionA,
        OptionB = source.OptionB,
        OptionC = source.OptionC,
        OptionD = source.OptionD,
        OptionE = source.OptionE,
        CorrectOption = NormalizeAnswer(source.CorrectOption)
    };

    /// <summary>
    /// The first four hash bytes become the seed, with the sign bit masked off so the seed is never
    /// negative.
    /// </summary>
    private static Random CreateRandom(string examId, string form, string scope)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{examId}|{form}|{scope}|CMARK-FORMS-V1"));
        return new Random(BitConverter.ToInt32(hash, 0) & int.MaxValue);
    }

    /// <summary>
    /// Fisher–Yates shuffle: each step swaps item i with a random index from 0 to i.
    /// </summary>
    private static void Shuffle<T>(IList<T> items, Random random)
    {
        for (var i = items.Count - 1; i > 0; i--)
        {
            var j = random.Next(i + 1);
            (items[i], items[j]) = (items[j], items[i]);
        }
    }

    private static string NormalizeAnswer(string? value)
    {
        var normalized = value?.Trim().ToUpperInvariant() ?? "-";
        return Options.Contains(normalized) ? normalized : "-";
    }
}
