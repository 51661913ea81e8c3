using System;
using System.Configuration;
using System.Data;
using Zalneza.Common.Persistence;
using Zalneza.Common.Utils;

namespace Zalneza.Common.Database
{
	public sealed class DbConnectionFactory
	{
		static DbConnectionFactory Instance;

		// Cannot instantiate directly.
		DbConnectionFactory() { }

		public static DbConnectionFactory DefaultInstance()
		{
			if (Instance == null)
			{
				Instance = new DbConnectionFactory();
			}

			return Instance;
		}

		public IDbConnection AcquireDbConnection()
		{
			return this.AcquireDbConnection( null, null );
		}

		public IDbConnection AcquireDbConnection( string DatabaseEngine )
		{
			return AcquireDbConnection( DatabaseEngine, null );
		}

		public IDbConnection AcquireDbConnection( string DatabaseEngine, string AConnectionString )
		{
			IDbConnection AnIDbConnection = null;

			DatabaseEngine = ( !string.IsNullOrEmpty( DatabaseEngine ) ? DatabaseEngine : string.Empty );

			// No connection strings data... set it.
			if ( string.IsNullOrEmpty( AConnectionString ) )
			{
				// If there is no connection string given, we'll use the default
				// connection and the decryption key.

				try
				{
					// Pick up the decryption key
					string KeyValue = ( ( ConfigurationManager.AppSettings[ "cs.key" ] != null )
						&& ( !string.IsNullOrEmpty( ConfigurationManager.AppSettings[ "cs.key" ] ) )
						? Utilities.Decode( ConfigurationManager.AppSettings[ "cs.key" ] ) : string.Empty );

					// Pick up the connection string
					AConnectionString = ( ConfigurationManager.ConnectionStrings[ "default.connection.string" ] != null
						? ConfigurationManager.ConnectionStrings[ "default.connection.string" ].ConnectionString : string.Empty );

					// Did we find a decryption key?
					if ( !string.IsNullOrEmpty( KeyValue ) )
					{
						// Found a decryption key, decrypt content.
						AConnectionString = Utilities.Decode( AConnectionString, KeyValue );
					}
				}

				catch( Exception )
				{
					// Reset the connection string on failure.
					AConnectionString = string.Empty;
				}
			}

			DatabaseEngine.ToUpper();

			AnIDbConnection = new System.Data.SqlClient.SqlConnection( AConnectionString );

			if ( ( AnIDbConnection != null ) && ( !string.IsNullOrEmpty( AConnectionString ) ) )
			{
				try
				{
					AnIDbConnection.Open();
				}

				catch ( Exception AnException )
				{
					Utilities.DispatchDistressSignal(
						string.Format(
							"DbConnectionFactory->AcquireDbConnection:"
							+ " Problem opening data connection on {0}: {1}"
							,Environment.MachineName
							,AnException.Message
						)
					);

					AnIDbConnection = null;
				}
			}
			else
			{
				Utilities.DispatchDistressSignal( string.Format( "DbConnectionFactory->AcquireDbConnection:"
					+ " DataView is null or ConnectionString missing on {0}!", Environment.MachineName ) );

				AnIDbConnection = null;
			}

			return AnIDbConnection;
		}
	}
}
