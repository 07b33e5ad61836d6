/*
 * Builds the ABP application that the domain tests run against. TestHostModule loads the domain
 * module and registers one TestPollHost, exposing that single instance both as the poll work
 * provider and as the result handler. A test can then seed Work and read back Decisions and
 * Pending through one object. PortalApplication creates and initializes the application in its
 * constructor, resolves services through Get, and shuts the application down before disposing it.
 */
using Melteria.RequestsPortal.ProviderConnectors;
using Melteria.RequestsPortal.ProviderConnectors.Polling;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace Melteria.RequestsPortal.Domain.Tests;

/// <summary>
/// The test's host: it loads the module and hands in only what a polling host hands in, the
/// worklist and the result callbacks.
/// </summary>
[DependsOn(typeof(RequestsPortalDomainModule))]
public class TestHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddSingleton<TestPollHost>();
        // Both interfaces go through GetRequiredService of the concrete singleton, so they resolve
        // to the same instance as TestPollHost instead of to new objects.
        context.Services.AddSingleton<IApprovalPollWorkProvider>(sp => sp.GetRequiredService<TestPollHost>());
        context.Services.AddSingleton<IApprovalPollResultHandler>(sp => sp.GetRequiredService<TestPollHost>());
    }
}

public class TestPollHost : IApprovalPollWorkProvider, IApprovalPollResultHandler
{
    /// <summary>
    /// GetPendingWorkAsync returns this same list object, so items a test adds later are also seen.
    /// </summary>
    public List<ProviderPollWork> Work { get; } = new();
    /// <summary>
    /// Each callback appends its item, branch code and lookup result in call order, so tests can
    /// assert what was reported.
    /// </summary>
    public List<(PendingApprovalItem Item, string Branch, ProviderApprovalLookupResult Result)> Decisions { get; } = new();
    public List<(PendingApprovalItem Item, string Branch, ProviderApprovalLookupResult Result)> Pending { get; } = new();

    public Task<List<ProviderPollWork>> GetPendingWorkAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Work);

    public Task OnDecisionAsync(PendingApprovalItem item, string branchCode, ProviderApprovalLookupResult result,
        CancellationToken cancellationToken = default)
    {
        Decisions.Add((item, branchCode, result));
        return Task.CompletedTask;
    }

    public Task OnLocatedPendingAsync(PendingApprovalItem item, string branchCode, ProviderApprovalLookupResult result,
        CancellationToken cancellationToken = default)
    {
        Pending.Add((item, branchCode, result));
        return Task.CompletedTask;
    }
}

/// <summary>An initialized ABP application built from the test host module, one per test class.</summary>
public sealed class PortalApplication : IDisposable
{
    private readonly IAbpApplicationWithInternalServiceProvider _application;

    public PortalApplication()
    {
        // Telemetry is switched off through a configuration value passed as a command-line
        // argument.
        _application = AbpApplicationFactory.Create<TestHostModule>(options =>
            options.Configuration.CommandLineArgs = ["--Abp:Telemetry:IsEnabled=false"]);
        _application.Initialize();
    }

    /// <summary>
    /// GetRequiredService throws when the type is not registered, so a test fails at once instead
    /// of getting null.
    /// </summary>
    public T Get<T>() where T : notnull => _application.ServiceProvider.GetRequiredService<T>();

    public void Dispose()
    {
        // Shutdown runs the modules' shutdown before Dispose releases the service provider.
        _application.Shutdown();
        _application.Dispose();
    }
}
