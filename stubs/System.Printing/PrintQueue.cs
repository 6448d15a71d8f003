/*
 * Stands in for WPF's print queue API (System.Printing: LocalPrintServer, PrintQueue,
 * ValidationResult), which talks to the Windows spooler. Here the spooler is a process-wide table:
 * each queue name keeps its committed user ticket, so a later GetPrintQueue of the same name sees
 * it. There are no device capabilities to check, so validation keeps every requested setting.
 */
namespace System.Printing;

public class LocalPrintServer
{
    public PrintQueue GetPrintQueue(string printQueueName) => new(printQueueName);
}

public class PrintQueue
{
    private static readonly Dictionary<string, PrintTicket?> CommittedUserTickets = new(StringComparer.OrdinalIgnoreCase);

    internal PrintQueue(string name)
    {
        Name = name;
        lock (CommittedUserTickets)
        {
            CommittedUserTickets.TryGetValue(name, out var committed);
            UserPrintTicket = committed;
        }
    }

    public string Name { get; }

#nullable disable annotations
    /// <summary>The user's ticket for this queue; null until one is committed. Set, it is kept by Commit.</summary>
    public PrintTicket UserPrintTicket { get; set; }

    /// <summary>The queue's own defaults: nothing is asked of the device.</summary>
    public PrintTicket DefaultPrintTicket { get; } = new();
#nullable restore annotations

    /// <summary>The delta's settings over the basis', where the delta sets them.</summary>
    public ValidationResult MergeAndValidatePrintTicket(PrintTicket basePrintTicket, PrintTicket deltaPrintTicket)
        => new(new PrintTicket
        {
            Duplexing = deltaPrintTicket.Duplexing ?? basePrintTicket.Duplexing,
            Stapling = deltaPrintTicket.Stapling ?? basePrintTicket.Stapling
        });

    public void Commit()
    {
        lock (CommittedUserTickets)
        {
            CommittedUserTickets[Name] = UserPrintTicket;
        }
    }
}

public readonly struct ValidationResult
{
    internal ValidationResult(PrintTicket validatedPrintTicket) => ValidatedPrintTicket = validatedPrintTicket;

    public PrintTicket ValidatedPrintTicket { get; }
}
