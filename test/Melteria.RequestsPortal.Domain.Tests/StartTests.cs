/*
 * Checks that the shared application fixture starts, and that its container gives each portal
 * service the expected concrete type or a non-null instance.
 */
using Melteria.RequestsPortal.ApprovalRequests;
using Melteria.RequestsPortal.Data;
using Melteria.RequestsPortal.ProviderConnectors;
using Melteria.RequestsPortal.ProviderConnectors.Polling;
using Melteria.RequestsPortal.ProviderConnectors.Yodawy;
using Melteria.RequestsPortal.Requests;
using Xunit;

namespace Melteria.RequestsPortal.Domain.Tests;

public class StartTests : IClassFixture<PortalApplication>
{
    private readonly PortalApplication _app;

    public StartTests(PortalApplication app)
    {
        _app = app;
    }

    [Fact]
    public void The_module_starts_and_resolves_its_services()
    {
        Assert.IsType<RequestManager>(_app.Get<IRequestManager>());
        Assert.IsType<ApprovalRequestManager>(_app.Get<IApprovalRequestManager>());
        Assert.IsType<YodawyApprovalConnector>(_app.Get<IProviderApprovalConnectorResolver>()
            .Resolve(new ProviderApprovalLookupRequest { PortalUrl = "https://portal.yodawy.com/nova" }));
        // Two resolutions return the same store instance. The Yodawy tests depend on this when
        // they read session state through a separate Get call.
        Assert.Same(_app.Get<IYodawySessionStore>(), _app.Get<IYodawySessionStore>());
        Assert.NotNull(_app.Get<ProviderApprovalPollService>());
        Assert.IsType<NullRequestsPortalDbSchemaMigrator>(_app.Get<IRequestsPortalDbSchemaMigrator>());
    }
}
