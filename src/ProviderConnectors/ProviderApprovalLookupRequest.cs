namespace Melteria.RequestsPortal.ProviderConnectors;

/// <summary>
/// One lookup against a provider portal: where the portal is, the branch account to log in with,
/// and how to find the request there.
/// </summary>
public class ProviderApprovalLookupRequest
{
    public string PortalUrl { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string? CardNumber { get; set; }
    /// <summary>Overrides the branch code the connector would otherwise discover after login.</summary>
    public string? BranchCode { get; set; }
    public string? RequestNumber { get; set; }
    public string? PrescriptionSource { get; set; }
    /// <summary>Service codes that pick the request among several on one card.</summary>
    public List<string>? ServiceProviderCodes { get; set; }
}
