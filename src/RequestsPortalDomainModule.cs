/*
 * Declares the ABP domain module. DependsOn makes the listed modules initialize first, and
 * ConfigureServices registers the approval-request and request managers as transient, so each
 * resolution creates a new instance.
 */
using Melteria.RequestsPortal.ApprovalRequests;
using Melteria.RequestsPortal.Requests;
using Melteria.Shared;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace Melteria.RequestsPortal;

[DependsOn(
    typeof(sharedDomainModule),
    typeof(AbpDddDomainModule),
    typeof(RequestsPortalDomainSharedModule),
    typeof(AbpExt.BranchAuthority.AbpExtBranchAuthorityModule)

)]
public class RequestsPortalDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddTransient<IApprovalRequestManager, ApprovalRequestManager>();
        context.Services.AddTransient<IRequestManager, RequestManager>();
    }
}
