/*
 * Counters of one poll cycle, each starting at zero; the example host prints them after
 * RunOnceAsync.
 */
namespace Melteria.RequestsPortal.ProviderConnectors.Polling;

/// <summary>The counts of one poll cycle.</summary>
public class PollSummary
{
    public int ProvidersWithWork { get; set; }
    public int ProvidersSkippedNoConnector { get; set; }
    public int Queries { get; set; }
    public int Decisions { get; set; }
    public int LocatedPending { get; set; }
    public int NotFound { get; set; }
    public int Errors { get; set; }
}
