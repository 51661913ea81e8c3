/*
 * Defines posting and removing recent items keyed by namespace, data type and identities.
 */
namespace Zalneza.Common.WebAppFramework
{
	public interface IRecentJournal
	{
		bool PostRecent( string Namespace, string Narrative, string DataType, string Page, params object[] Identities );
		void DiscardRecent( string Namespace, string DataType, params object[] Identities );
	}
}
