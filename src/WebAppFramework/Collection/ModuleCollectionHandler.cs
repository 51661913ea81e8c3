/*
 * Loads the module list from the SP_View_Module_Collection stored procedure into a cached
 * collection, one item per row from its narrative and value columns. Discard removes every cache
 * entry whose name ends with this handler's cache name.
 */
using Zalneza.Common.Persistence;
using System;
using System.Data;

namespace Zalneza.Common.WebAppFramework.Collection
{
    public class ModuleCollectionHandler : CollectionHandlerTemplate
    {
        private IDbConnection ADataView;

        public ModuleCollectionHandler(IDbConnection ADataView)
            : this(ADataView, "module_id")
        {
            
        }

        public ModuleCollectionHandler(IDbConnection ADataView, string CollectionId)
            : base(CollectionId)
        {
            this.ADataView = ADataView;
            // Underscores are removed from the id before the suffix; for example the default
            // "module_id" becomes "moduleid" followed by DEFAULT_CACHE_SUFFIX.
            CacheName = string.Format("{0}{1}", CollectionId.Replace("_", string.Empty), DEFAULT_CACHE_SUFFIX);
        }
	
        #region Methods
        protected override void QueryDataCollection()
        {
            if (ADataView != null)
            {
                // The connection is used as given; this method neither opens nor closes it.
                // Nothing is added when it is null.
                IDbCommand ADbCommand = ADataView.CreateCommand();
                ADbCommand.CommandType = CommandType.StoredProcedure;
                ADbCommand.CommandText = "SP_View_Module_Collection";
                IDataReader ADataReader = null;
                try
                {
                    // Exceptions pass to the caller unchanged, and finally still closes and
                    // disposes the reader and command.
                    ADataReader = ADbCommand.ExecuteReader();
                    while (ADataReader.Read())
                        AppendItem(ADataReader["narrative"].ToString(), ADataReader["value"].ToString());
                }
                catch (Exception ) { throw; }
                finally
                {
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

        /// <summary>
        /// OptionList keeps the same list under the filter namespace ("filter-moduleid.collect.cache"),
        /// so every copy is discarded.
        /// </summary>
        public override void Discard()
        {
            // With no cache provider nothing is discarded. The leading wildcard matches any
            // prefixed copy of the name.
            if (ACacheProvider != null) ACacheProvider.Discard("*" + CacheName);
        }
        #endregion
    }
}
