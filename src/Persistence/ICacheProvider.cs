/*
 * Defines named cache entries: age check against a CachePeriods value, write, read and discard.
 */
namespace Zalneza.Common.Persistence
{
	/// <summary>
	/// Cache provider interface.
	/// </summary>
	public interface ICacheProvider
	{
		bool HasExpired(string Name, CachePeriods ATimePeriod);
		void Write(string Name, object Contents);
		object Read(string Name);
		object Discard(string Name);
	}
}
