/*
 * Runs a generation job in the background through a shared merger, forwarding its log, progress
 * and confirmation hooks so callers subscribe here without touching the merger. Options are
 * checked against installed printers before work starts, and both a cancelled token and Cancel end
 * up in the merger's cancel request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PdfGeneratorAvalonia.Services;

public sealed class PrintJobService
{
    private readonly PdfMergerService _merger;

    public PrintJobService(PdfMergerService merger)
    {
        _merger = merger;
    }

    public event Action<string, PdfMergerService.LogLevel>? LogMessage
    {
        add => _merger.LogMessage += value;
        remove => _merger.LogMessage -= value;
    }

    public event Action<int>? ProgressChanged
    {
        add => _merger.ProgressChanged += value;
        remove => _merger.ProgressChanged -= value;
    }

    public event Action<int>? ProgressMaximumChanged
    {
        add => _merger.ProgressMaximumChanged += value;
        remove => _merger.ProgressMaximumChanged -= value;
    }

    public Func<HallOutputResult, PrinterStation, int, Task<bool>>? ConfirmContinue
    {
        get => _merger.ConfirmContinue;
        set => _merger.ConfirmContinue = value;
    }

    public async Task RunAsync(
        GenerationOptions options,
        IEnumerable<string> installedPrinters,
        CancellationToken cancellationToken = default)
    {
        PdfMergerService.ValidateOptions(options, installedPrinters);
        cancellationToken.ThrowIfCancellationRequested();

        await Task.Run(() =>
        {
            // Registration lives only while GenerateAll runs, so cancelling the token mid-run asks
            // the merger to stop, and a later cancel no longer reaches it.
            using var registration = cancellationToken.Register(_merger.RequestCancel);
            _merger.GenerateAll(options);
        }, cancellationToken);
    }

    public void Cancel() => _merger.RequestCancel();
}
