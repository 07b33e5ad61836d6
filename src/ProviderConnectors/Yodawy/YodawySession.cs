using System;
using System.Net;

namespace Melteria.RequestsPortal.ProviderConnectors.Yodawy;

public class YodawySession
{
    /// <summary>A CookieContainer the transport shares across requests.</summary>
    public CookieContainer Cookies { get; } = new();

    /// <summary>Null = not currently logged in to this branch account.</summary>
    public DateTimeOffset? LastLoginUtc { get; set; }

    public string? BranchCode { get; set; }

    /// <summary>
    /// Only LastLoginUtc decides this; a session with cookies or a BranchCode but no login time
    /// counts as logged out.
    /// </summary>
    public bool IsAuthenticated => LastLoginUtc.HasValue;
}
