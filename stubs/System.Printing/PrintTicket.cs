/*
 * Stands in for WPF's PrintTicket (System.Printing / ReachFramework) with the two settings the
 * callers ask for. A setting left null is not asked for.
 */
namespace System.Printing;

public class PrintTicket
{
    public Duplexing? Duplexing { get; set; }
    public Stapling? Stapling { get; set; }
}

public enum Duplexing
{
    OneSided,
    TwoSidedLongEdge,
    TwoSidedShortEdge
}

public enum Stapling
{
    None,
    StapleTopLeft
}
