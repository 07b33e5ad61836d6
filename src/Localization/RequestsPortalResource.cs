namespace Melteria.RequestsPortal.Localization;

/// <summary>
/// Marks the module's texts: IStringLocalizer&lt;RequestsPortalResource&gt; reads them from the
/// embedded RequestsPortalResource.resx beside this class.
/// </summary>
public class RequestsPortalResource
{
}
