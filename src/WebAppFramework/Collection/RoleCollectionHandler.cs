/*
 * Loads roles from SP_View_Role_Collection into a cached collection. On Discard, it clears every
 * cached entry whose name contains optiongroup or role, so related role lists are dropped
 * together.
 */
using Zalneza.Common.Persistence;
using System;
using System.Data;

namespace Zalneza.Common.WebAppFramework.Collection
{
    public class RoleCollectionHandler : CollectionHandlerTemplate
    {
        private IDbConnection ADataView;        
        
        /// <summary>
        /// The default id "option_group_id" yields the cache name "optiongroupid" plus the suffix,
        /// which the *optiongroup* discard pattern matches.
        /// </summary>
        public RoleCollectionHandler(IDbConnection ADataView)
            : this(ADataView, "option_group_id")
        {
            
        }

        public RoleCollectionHandler(IDbConnection ADataView, string CollectionId)
            : base(CollectionId)
        {
            this.ADataView = ADataView;
            CacheName = string.Format("{0}{1}", CollectionId.Replace("_", string.Empty), DEFAULT_CACHE_SUFFIX);
        }
	
        #region Methods
        protected override void QueryDataCollection()
        {
            if (ADataView != null)
            {
                IDbCommand ADbCommand = ADataView.CreateCommand();
                ADbCommand.CommandType = CommandType.StoredProcedure;
                ADbCommand.CommandText = "SP_View_Role_Collection";
                IDataReader ADataReader = null;
               
                try
                {
                    ADataReader = ADbCommand.ExecuteReader();
                    // Each row becomes one item from its narrative and value columns.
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

        public override void Discard()
        {
            // Without a cache provider, the base class's own Discard runs instead.
            if (ACacheProvider != null)
            {
                ACacheProvider.Discard(string.Format("*optiongroup*", DEFAULT_CACHE_SUFFIX));
                // This pattern also matches user role caches named like "role-42" plus the suffix,
                // as built by UserRoleCollectionHandler.
                ACacheProvider.Discard(string.Format("*role*", DEFAULT_CACHE_SUFFIX));
            }
            else
                base.Discard();
        }
        #endregion
    }
}
