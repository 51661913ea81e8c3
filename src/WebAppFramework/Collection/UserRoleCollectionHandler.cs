/*
 * Loads the roles of one user from SP_View_User_Role_Collection into a collection cached
 * separately for each user.
 */
using Zalneza.Common.Persistence;
using System;
using System.Data;

namespace Zalneza.Common.WebAppFramework.Collection
{
    public class UserRoleCollectionHandler : CollectionHandlerTemplate
    {
        private IDbConnection ADataView;        
        private UInt32 UserId;
        
        public UserRoleCollectionHandler(IDbConnection ADataView, UInt32 AUserId)
            : this(ADataView, AUserId, "role")
        {
            
        }

        public UserRoleCollectionHandler(IDbConnection ADataView, UInt32 AUserId, string CollectionId)
            : base(CollectionId)
        {
            this.ADataView = ADataView;
            UserId = AUserId;
            // The user id is part of the cache name, so each user has a separate entry. The
            // default id "role" with user 42 gives "role-42" plus the suffix, which the *role*
            // pattern in RoleCollectionHandler.Discard matches.
            CacheName = string.Format("{0}-{1}{2}", CollectionId.Replace("_", string.Empty), UserId, DEFAULT_CACHE_SUFFIX);
        }
	
        #region Methods
        protected override void QueryDataCollection()
        {
            // A user id of 0 runs no query and leaves the collection empty.
            if (ADataView != null && UserId > 0)
            {
                IDbCommand ADbCommand = ADataView.CreateCommand();
                ADbCommand.CommandType = CommandType.StoredProcedure;
                ADbCommand.CommandText = "SP_View_User_Role_Collection";
                // The id is bound as a UInt32 parameter named UserId.
                Zalneza.Common.Utils.Utilities.AttachParam(ADbCommand, "UserId", UserId, DbType.UInt32);
                IDataReader ADataReader = null;
               
                // Exceptions reach the caller either way, and the reader and command are closed
                // and disposed in finally.
                try
                {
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
        #endregion
    }
}
