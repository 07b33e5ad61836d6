namespace Melteria.RequestsPortal.ProviderConnectors.Polling;

/// <summary>A Submitted request that the poll looks up on its provider's portal.</summary>
public class PendingApprovalItem
{
    public Guid RequestId { get; set; }
    public string? CardNumber { get; set; }
    public List<string>? ServiceProviderCodes { get; set; }
}
