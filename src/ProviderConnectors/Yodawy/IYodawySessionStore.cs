namespace Melteria.RequestsPortal.ProviderConnectors.Yodawy;

/// <summary>
/// Pluggable store for the Yodawy session.
/// </summary>
public interface IYodawySessionStore
{
	/// <summary>Return a usable session for the given key.</summary>
	YodawySession GetOrCreate(string sessionKey);

	/// <summary>Drop the stored session so the next call creates a new one.</summary>
	void Invalidate(string sessionKey);
}
