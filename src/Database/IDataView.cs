/*
 * Defines a database handle that connects, runs SQL with or without a transaction, builds
 * commands, and reports the last identity value and error text.
 */
using System;
using System.Data;

namespace Zalneza.Common.Database
{
	public interface IDataView : IDisposable
	{
		bool Connect( string AConnectionString );
		void Disconnect();
		IDbTransaction InitiateTransaction();
		int Execute( string Sql );
		int Execute( string Sql, IDbTransaction ATransaction );
		IDataReader Query( string Sql );
		IDataReader Query( string Sql, IDbTransaction ATransaction );
		IDbCommand CreateCommand();
		IDbCommand CreateCommand( IDbTransaction ATransaction );
		IDbConnection ToIDbConnection();
		int LastInsertId();
		string LastError();
	}
}
