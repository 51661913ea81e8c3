/*
 * Hands out IDataView objects through one lazily created instance. AcquireDataView builds an
 * MSSQLDataView and connects it only for a non-blank connection string. A failed connect is
 * reported with the view's LastError through Utilities.DispatchDistressSignal and yields null,
 * while a blank string yields an unconnected view.
 */
using System;
using Zalneza.Common.Utils;

namespace Zalneza.Common.Database
{
	/// <summary>
	/// Handler for IDataView storage layer object.
	/// </summary>
	public sealed class DataViewFactory
	{
		static DataViewFactory Instance;

		// Cannot instantiate directly.
		DataViewFactory() {}

		public static DataViewFactory DefaultInstance()
		{
			if (Instance == null)
			{
				Instance = new DataViewFactory();
			}

			return Instance;
		}

		public IDataView AcquireDataView( string DatabaseEngine, string AConnectionString )
		{
			IDataView ADataView = null;

			DatabaseEngine.ToUpper();

			ADataView = new MSSQLDataView();

			if ( ( ADataView != null ) && ( AConnectionString != null ) && ( AConnectionString.Trim().Length > 0 ) && ( !ADataView.Connect( AConnectionString ) ) )
			{
				Utilities.DispatchDistressSignal(ADataView.LastError());
				ADataView = null;
			}

			return ADataView;
		}
	}
}
