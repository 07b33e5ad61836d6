namespace Melteria.RequestsPortal.ProviderConnectors;

/// <summary>One service line of a portal request.</summary>
public class PortalServiceLine
{
    public string Code { get; set; }
    public string? Name { get; set; }
    public decimal? Price { get; set; }
    public decimal? Quantity { get; set; }
}
