namespace Melteria.RequestsPortal.ProviderConnectors.Polling;

/// <summary>One provider portal, its pending requests and the branch accounts to look them up with.</summary>
public class ProviderPollWork
{
    public string ProviderName { get; set; }
    public string PortalUrl { get; set; }
    public List<PendingApprovalItem> PendingItems { get; set; } = new();
    public List<ProviderBranchAccount> Branches { get; set; } = new();
}

/// <summary>A branch's login on a provider portal.</summary>
public class ProviderBranchAccount
{
    public string UserName { get; set; }
    public string Password { get; set; }
}
