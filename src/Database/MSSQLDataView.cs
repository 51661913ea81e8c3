/*
 * Wraps one SqlConnection for running raw SQL. Connect opens it and records failure text for
 * LastError. Execute, Query, CreateCommand and InitiateTransaction all work on that connection, so
 * Connect must succeed first. Execute also captures the identity value after inserts, and
 * Disconnect or Dispose release the connection so Connect can open a new one.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Zalneza.Common.Database
{
	public class MSSQLDataView : IDataView
	{
		/// <summary>
		/// Null until Connect succeeds and again after Disconnect; Connect opens a new connection
		/// only while this is null.
		/// </summary>
		private SqlConnection AConnection;
		/// <summary>
		/// Set by Execute: 0 after any statement, then the identity value when the SQL text holds
		/// INSERT.
		/// </summary>
		private int LastInsertedId;

		// Debug/error report facility.
		private string ErrorMessage = string.Empty;

		public MSSQLDataView()
		{
		}

		public void Dispose()
		{
			this.Disconnect();
		}

		/// <summary>
		/// Returns true only when the new connection reports Open. A call made while a connection
		/// is already held returns false and keeps that connection.
		/// </summary>
		public bool Connect( string AConnectionString )
		{
			if ( this.AConnection == null )
			{
				this.AConnection = new SqlConnection( AConnectionString );

				try
				{
					this.AConnection.Open();

					// Debug/error report facility.
					if ( ( this.AConnection != null ) && ( this.AConnection.State != System.Data.ConnectionState.Open ) )
					{
						this.ErrorMessage = string.Format( "MSSQLDataView.Connect(): Connection state is {0}."
							, this.AConnection.State.ToString() );
					}

					return ( ( this.AConnection != null )
						&& ( this.AConnection.State == ConnectionState.Open ) );
				}
				catch ( Exception ex )
				{
					// Tears down the half-made connection so the field is null and a later Connect
					// can try again.
					if ( this.AConnection != null )
					{
						if( this.AConnection.State != ConnectionState.Closed )
						{
							this.AConnection.Close();
						}

						this.AConnection.Dispose();
					}

					this.AConnection = null;

					// Debug/error report facility.
					this.ErrorMessage = ex.Message;
				}
			}

			return false;
		}

		public void Disconnect()
		{
			if ( this.AConnection != null )
			{
				try
				{
					this.AConnection.Close();
					this.AConnection.Dispose();
				}

				catch ( SystemException) { }
				
				finally
				{
					// Cleared even when closing throws, so the object returns to its not-connected
					// state.
					this.AConnection = null;
				}
			}
		}

		/// <summary>
		/// Needs a prior successful Connect; the returned transaction can be passed to Execute,
		/// Query or CreateCommand.
		/// </summary>
		public IDbTransaction InitiateTransaction()
		{
			return this.AConnection.BeginTransaction();
		}

		public int Execute( string Sql )
		{
			return this.Execute( Sql, null );
		}

		public int Execute( string Sql, IDbTransaction ATransaction )
		{
			int AffectedRows = 0;

			// The cast accepts a SqlTransaction, such as one from InitiateTransaction, or null.
			SqlCommand AnSqlCommand = new SqlCommand( Sql, this.AConnection, (SqlTransaction) ATransaction );
			AnSqlCommand.CommandTimeout = 3 * 60; // Three minutes

			try
			{
				AffectedRows = AnSqlCommand.ExecuteNonQuery();
				this.LastInsertedId = 0;

				// Attempt to fetch the insert id.
				if ( Sql.ToUpper().IndexOf( "INSERT" ) >= 0 )
				{
					// The test is a plain substring match on the upper-cased text, so any
					// statement containing INSERT triggers it; @@IDENTITY then runs on the same
					// connection and transaction.
					AnSqlCommand.Parameters.Clear();

					AnSqlCommand.CommandText = "SELECT @@IDENTITY";

					object NewId = AnSqlCommand.ExecuteScalar();
					
					// A DBNull result leaves LastInsertedId at 0.
					if ( NewId != System.DBNull.Value )
					{
						this.LastInsertedId = Convert.ToInt32( NewId );
					}
				} // END Attempt to fetch the insert id.
			}

			catch (DbException ex)
			{
				// Database errors surface as SystemException carrying the message and the failing
				// SQL, with the original as inner exception.
				throw new SystemException( "MSSQLDataView::Execute() Error: " + ex.Message + ": " + Sql, ex );
			}

			finally
			{
				if ( AnSqlCommand != null )
				{
					AnSqlCommand.Dispose();
				}

				AnSqlCommand = null;
			}

			return AffectedRows;
		}

		public IDataReader Query( string Sql )
		{
			return Query( Sql, null );
		}

		public IDataReader Query( string Sql, IDbTransaction ATransaction )
		{
			SqlDataReader ADataReader = null;

			SqlCommand AnSqlCommand = new SqlCommand( Sql, this.AConnection, (SqlTransaction) ATransaction );
			AnSqlCommand.CommandTimeout = 3 * 60; // Three minutes

			try
			{
				// The caller closes the returned reader; the connection stays open after it.
				ADataReader = AnSqlCommand.ExecuteReader();
			}

			catch (DbException ex)
			{
				throw new SystemException( "MSSQLDataView::Query() Error: " + ex.Message + ": " + Sql, ex );
			}

			finally
			{
				if ( AnSqlCommand != null )
				{
					AnSqlCommand.Dispose();
				}

				AnSqlCommand = null;
			}

			return ADataReader;
		}

		public IDbCommand CreateCommand()
		{
			return this.CreateCommand( null );
		}

		public IDbCommand CreateCommand( IDbTransaction ATransaction )
		{
			IDbCommand AnIDbCommand = this.AConnection.CreateCommand();
			AnIDbCommand.Transaction = ATransaction;

			return AnIDbCommand;
		}

		public IDbConnection ToIDbConnection()
		{
			return this.AConnection;
		}

		public int LastInsertId()
		{
			return this.LastInsertedId;
		}

		public string LastError()
		{
			// Only Connect records errors here; failures in Execute and Query are thrown instead.
			return ( string.IsNullOrEmpty( this.ErrorMessage ) ? "Nothing to report." : this.ErrorMessage );
		}
	}
}
