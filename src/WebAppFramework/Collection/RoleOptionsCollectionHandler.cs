/*
 * Gives the option values selected for a role and is never cached. When the current request
 * carries posted form fields, the items come from fields named with the collection id and a colon.
 * Otherwise they come from SP_View_Role_Options_Collection for the RoleId. Request and Response
 * are captured from the current HttpContext at construction.
 */
using Zalneza.Common.Persistence;
using Zalneza.Common.Utils;
using System;
using System.Data;
using System.Globalization;
using System.Web;

namespace Zalneza.Common.WebAppFramework.Collection
{
    public class RoleOptionsCollectionHandler : CollectionHandlerTemplate
    {
        private IDbConnection ADataView;
        private UInt16 RoleId;

        private HttpRequest Request;
        private HttpResponse Response;

        /// <summary>
        /// Without a role id, RoleId is 0 and the database branch adds nothing.
        /// </summary>
        public RoleOptionsCollectionHandler(IDbConnection ADataView)
            : this(ADataView, 0, "options-values")
        {
        }

        public RoleOptionsCollectionHandler(IDbConnection ADataView, UInt16 RoleId)
            : this(ADataView, RoleId, "options-values")
        {
        }

        public RoleOptionsCollectionHandler(IDbConnection ADataView, UInt16 RoleId, string CollectionId)
            : base(CollectionId)
        {
            this.ADataView = ADataView;
            this.RoleId = RoleId;
            // Not cached, unlike the database-backed handlers that build a cache name from their
            // id.
            CacheName = string.Empty;
            CachePeriod = CachePeriods.NOT_CACHED;

            // Outside a web request, HttpContext.Current is null. The resulting exception is
            // ignored and Request stays null, so only the database branch can run.
            try
            {
                Request = HttpContext.Current.ApplicationInstance.Request;
                Response = HttpContext.Current.ApplicationInstance.Response;
            }
            catch (Exception ) { }
        }
	
        #region Methods
        protected override void QueryDataCollection()
        {            
            // Any posted form with keys takes this branch. It returns even when no field matches,
            // so the database is not queried on a postback.
            if (Request != null && Request.Form != null && Request.Form.HasKeys())
            {                
                // With the default id, a field named "options-values:12" matches and its posted
                // value becomes an item.
                string PostRequestPrefix = string.Format("{0}:", CollectionId);
                foreach (string key in Request.Form.Keys)
                {
                    if (key.StartsWith(PostRequestPrefix))
                    {
                        // The item text is fixed; only the posted value carries data.
                        AppendItem("Post item found.", Request.Form[key]);
                    }
                }
                return;
            }

            
            // A RoleId of 0 means no query and an empty collection.
            if (ADataView != null && RoleId > 0)
            {                
                IDbCommand ADbCommand = ADataView.CreateCommand();
                ADbCommand.CommandType = CommandType.StoredProcedure;
                ADbCommand.CommandText = "SP_View_Role_Options_Collection";
                IDataReader ADataReader = null;                

                // RoleId is sent as a UInt16 parameter named RoleId.
                Utilities.AttachParam(ADbCommand, "RoleId", RoleId, DbType.UInt16);
                try
                {
                    ADataReader = ADbCommand.ExecuteReader();
                    while (ADataReader.Read())
                    {                        
                        AppendItem(CultureInfo.CurrentCulture.TextInfo.ToTitleCase(ADataReader["narrative"].ToString()), ADataReader["value"].ToString());                            
                    }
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
