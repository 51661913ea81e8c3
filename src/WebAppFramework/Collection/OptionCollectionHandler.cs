/*
 * Loads options from SP_View_Option_Collection into a cached collection, title-casing each
 * narrative. When WithModules is true, a heading item is inserted whenever the module column
 * changes between consecutive rows, giving a list grouped by module.
 */
using Zalneza.Common.Persistence;
using System;
using System.Data;
using System.Globalization;

namespace Zalneza.Common.WebAppFramework.Collection
{
    public class OptionCollectionHandler : CollectionHandlerTemplate
    {
        private IDbConnection ADataView;        
        /// <summary>
        /// True by default; with false, only the option rows are added.
        /// </summary>
        private bool WithModules = true;   

        public OptionCollectionHandler(IDbConnection ADataView)
            : this(ADataView, true, "option_id")
        {
            
        }

        public OptionCollectionHandler(IDbConnection ADataView, bool WithModules)
            : this(ADataView, WithModules, "option_id")
        {

        }

        public OptionCollectionHandler(IDbConnection ADataView, bool WithModules, string CollectionId)
            : base(CollectionId)
        {
            this.ADataView = ADataView;
            this.WithModules = WithModules;
            // The default id "option_id" gives the cache name "optionid" plus the suffix.
            CacheName = string.Format("{0}{1}", CollectionId.Replace("_", string.Empty), DEFAULT_CACHE_SUFFIX);
        }
	
        #region Methods
        protected override void QueryDataCollection()
        {
            if (ADataView != null)
            {
                IDbCommand ADbCommand = ADataView.CreateCommand();
                ADbCommand.CommandType = CommandType.StoredProcedure;
                ADbCommand.CommandText = "SP_View_Option_Collection";
                IDataReader ADataReader = null;

                // Tracks the module of the last heading added; empty means none has been added
                // yet.
                string CurrentModule = string.Empty;               
                try
                {
                    ADataReader = ADbCommand.ExecuteReader();

                  
                    while (ADataReader.Read())
                    {
                        // A heading is added only when the module differs from the previous row's,
                        // so grouping depends on the procedure returning rows ordered by module.
                        // For example, rows A/x, A/y, B/z give A, x, y, B, z.
                        if (WithModules && (string.IsNullOrEmpty(CurrentModule) || 
                            CurrentModule != ADataReader["module"].ToString()))
                        {
                            // Every heading item carries the value "_" instead of an option value.
                            CurrentModule = ADataReader["module"].ToString();
                            //wrap option with module sections if "WithModules" property is set
                            AppendItem(CurrentModule
                                    , "_");
                        }

                        // Title case uses the current culture, so "edit user" becomes "Edit User".
                        AppendItem(
                            CultureInfo.CurrentCulture.TextInfo.ToTitleCase(ADataReader["narrative"].ToString())
                            , ADataReader["value"].ToString());
                    }
                }
                catch (Exception ) { throw; }
                finally
                {
                    // The reader and command are released even when the query throws.
                    if (ADataReader != null)
                    {
                        ADataReader.Close();
                        ADataReader.Dispose();
                        ADataReader = null;
                    }
                    if (ADbCommand != null)
                    {
                        ADbCommand.Dispose();
                        ADbCommand = null;
                    }
                }
            }

        }
        #endregion
    }
}
