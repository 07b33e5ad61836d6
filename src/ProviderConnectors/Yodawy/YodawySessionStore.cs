using System.Collections.Concurrent;
using Volo.Abp.DependencyInjection;

namespace Melteria.RequestsPortal.ProviderConnectors.Yodawy;

/// <summary>
/// Singleton (application-lifetime) store of live Yodawy sessions, keyed by a
/// key the connector builds. The store itself never logs in — it only hands
/// out a long-lived session object per key, and a key can be invalidated so
/// that the next call starts with a fresh session.
/// </summary>
public class YodawySessionStore : IYodawySessionStore, ISingletonDependency
{
    private readonly ConcurrentDictionary<string, YodawySession> _sessions = new();

    /// <summary>
    /// Exactly one session object is stored per key, so all callers with the same key share its
    /// cookies and login state until the key is invalidated.
    /// </summary>
    public YodawySession GetOrCreate(string sessionKey) =>
        _sessions.GetOrAdd(sessionKey, _ => new YodawySession());

    public void Invalidate(string sessionKey)
    {
        // Removing a missing key does nothing. A caller already holding the old session keeps
        // using it; only later GetOrCreate calls get a fresh one.
        _sessions.TryRemove(sessionKey, out _);
    }
}
