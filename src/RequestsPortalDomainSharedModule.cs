using Volo.Abp.Modularity;

namespace Melteria.RequestsPortal;

/// <summary>
/// Holds what the domain module shares with other layers: its enums, args and the localization
/// resource, all of which live in this assembly.
/// </summary>
public class RequestsPortalDomainSharedModule : AbpModule
{
}
