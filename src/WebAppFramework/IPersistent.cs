/*
 * Defines objects saved with Pack, loaded with UnPack and removed with Discard.
 */
namespace Zalneza.Common.WebAppFramework
{
	public interface IPersistent
	{
		bool Pack();
		bool UnPack();
		bool UnPack(params object[] Identities);
		bool Discard();
	}
}
