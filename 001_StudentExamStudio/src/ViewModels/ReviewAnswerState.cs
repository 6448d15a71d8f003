/*
 * The review state of one answer, worked out by ReviewAnswerRow from its flags and answers.
 */
namespace StudentExamStudio.ViewModels;

public enum ReviewAnswerState
{
    Correct,
    Wrong,
    Ambiguous,
    Skipped,
    DoubleMark,
    Blank
}
