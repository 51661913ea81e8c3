/*
 * Shares one lazily created factory instance. AcquirePreferenceHandler returns a new
 * DefaultPreferenceHandler bound to the given connection, whatever type name is passed.
 */
using System;
using System.Data;

namespace Zalneza.Common.WebAppFramework
{
	/// <summary>
	/// Summary description for PreferenceHandlerFactory.
	/// </summary>
	public sealed class PreferenceHandlerFactory
	{
		private static PreferenceHandlerFactory	Instance = null;
		
		private PreferenceHandlerFactory()
		{}
		
		/// <summary>
		/// Creates the instance on the first call and returns that same object on every later call.
		/// </summary>
		public static PreferenceHandlerFactory DefaultInstance()
		{
			if(Instance == null)
			{
				Instance = new PreferenceHandlerFactory();
			}
			return Instance;
		}
	
		public IPreferenceHandler AcquirePreferenceHandler(string Type, IDbConnection AnIDBConnection)
		{
			IPreferenceHandler			result = null;
		
			// A null type name becomes empty, so the error message can still be formatted.
			Type = Type != null ? Type : string.Empty;
			Type.ToLower();
			
			result = new DefaultPreferenceHandler(AnIDBConnection);
	
			
			if( result == null)
			{
				throw(new ArgumentException(string.Format("{0} could not locate an interface based on the type ({1}) specified.", this.GetType().Name, Type), Type)) ;
			}
			return result;
		}
	}
}
