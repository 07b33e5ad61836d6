namespace Melteria.RequestsPortal.ProviderConnectors;

/// <summary>
/// The portal's status put into a bucket shared by every provider; Unknown leaves the request as it is.
/// </summary>
public enum ProviderApprovalDecision
{
    Unknown,
    Pending,
    Approved,
    Rejected,
    Cancelled
}
