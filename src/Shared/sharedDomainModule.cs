using Volo.Abp.Modularity;

namespace Melteria.Shared;

/// <summary>
/// The shared domain module this module depends on; it contributes no services of its own.
/// </summary>
public class sharedDomainModule : AbpModule
{
}
