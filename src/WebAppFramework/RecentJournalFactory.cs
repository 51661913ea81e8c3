/*
 * Shares one lazily created factory. AcquireRecentJournal returns a new DatabaseRecentJournal for
 * the given connection, whatever type name is passed.
 */
using System;
using System.Data;

namespace Zalneza.Common.WebAppFramework
{
	/// <summary>
	/// Summary description for RecentJournalFactory.
	/// </summary>
	public sealed class RecentJournalFactory
	{
		private static RecentJournalFactory	Instance = null;
		
		private RecentJournalFactory()
		{}
		
		/// <summary>
		/// Creates the instance on the first call and returns that same object afterwards.
		/// </summary>
		public static RecentJournalFactory DefaultInstance()
		{
			if(Instance == null)
			{
				Instance = new RecentJournalFactory();
			}
			return Instance;
		}
	
		public IRecentJournal AcquireRecentJournal(string Type, IDbConnection AnIDBConnection)
		{
			IRecentJournal result = null;
		
			// A null type name is replaced with an empty string before it is used in the error
			// message.
			Type = Type != null ? Type : string.Empty;
			Type.ToLower();
			
			result = new DatabaseRecentJournal(AnIDBConnection);
	
			
	
			if( result == null)
			{
				throw(new ArgumentException(string.Format("{0} could not locate an interface based on the type ({1}) specified.", this.GetType().Name, Type), Type)) ;
			}
			return result;
		}
	}
}
