// Stand-ins for the module classes of Volo.Abp.Ddd.Domain and AbpExt.BranchAuthority, which NuGet does
// not serve here. The DDD module also plays the data provider: it registers the in-memory repository.
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;

namespace Volo.Abp.Domain
{
    public class AbpDddDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<InMemoryDataStore>();
            context.Services.AddTransient(typeof(IRepository<,>), typeof(InMemoryRepository<,>));
        }
    }
}

namespace AbpExt.BranchAuthority
{
    public class AbpExtBranchAuthorityModule : AbpModule { }
}
