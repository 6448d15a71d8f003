/*
 * Builds the preview page order for one exam version: answer sheet, blank page, question pages and
 * an optional trailing blank, named by a letter.
 */
using System;
using System.Collections.Generic;

namespace PdfGeneratorAvalonia.Services;

public sealed class PreviewService
{
    public PreviewSequence Create(int modelIndex, int modelsCount, int pagesPerModel, bool blankAfterQuestions)
    {
        var safeModelCount = Math.Max(1, modelsCount);
        // Clamping keeps the index in range: modelIndex 3 with modelsCount 2 gives index 1, named
        // B at return.
        var safeIndex = Math.Clamp(modelIndex, 0, safeModelCount - 1);
        var pages = new List<PreviewPage>
        {
            new("Bubble Sheet", "B", PreviewPageKind.Bubble),
            new("Blank", string.Empty, PreviewPageKind.Blank)
        };

        // Even a page count of zero or less yields one question page.
        for (int i = 0; i < Math.Max(1, pagesPerModel); i++)
        {
            pages.Add(new PreviewPage($"Question {i + 1}", $"Q{i + 1}", PreviewPageKind.Question));
        }

        if (blankAfterQuestions)
        {
            pages.Add(new PreviewPage("Blank", string.Empty, PreviewPageKind.Blank));
        }

        return new PreviewSequence(safeIndex, ((char)('A' + safeIndex)).ToString(), pages);
    }
}

public sealed record PreviewSequence(int ModelIndex, string ModelName, IReadOnlyList<PreviewPage> Pages);
public sealed record PreviewPage(string Title, string Label, PreviewPageKind Kind);
public enum PreviewPageKind { Bubble, Blank, Question }
