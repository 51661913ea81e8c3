/*
 * Loads the action collection into the framework's cached XML collections. The constructor derives
 * a cache name from the collection id. When the base Acquire finds no fresh cached copy, it calls
 * QueryDataCollection, which runs a stored procedure and turns each row into one item of the
 * collection document.
 */
using System;
using System.Security.Authentication;
using System.Web.UI;
using System.Data;
using Zalneza.Common.Persistence;
using Zalneza.Common.Utils;

namespace Zalneza.Common.WebAppFramework.Collection {
   public class ActionCollectionHandler : CollectionHandlerTemplate {
      private IDbConnection ADataView;

      public ActionCollectionHandler(IDbConnection ADataView) : this(ADataView, "action_id") { }
      public ActionCollectionHandler(IDbConnection ADataView, string CollectionId) : base(CollectionId) {
         this.ADataView = ADataView;
         // Underscores are removed from the id before the suffix is added, so "action_id" gives
         // "actionid.collect.cache". The base constructor has already rejected a null or empty id,
         // so Replace never sees null here.
         this.CacheName = string.Format("{0}{1}", CollectionId.Replace("_", string.Empty), DEFAULT_CACHE_SUFFIX);
      }
      protected override void QueryDataCollection() {
         // With no connection nothing is read, and the document holds only its root element and
         // attributes.
         if(this.ADataView != null) {
            IDbCommand Command = this.ADataView.CreateCommand();
            Command.CommandType = CommandType.StoredProcedure;
            Command.CommandText = "SP_View_Action_Collection";
            IDataReader Reader=null;
            try {
               Reader = Command.ExecuteReader();
               while (Reader.Read()) {
                  // Columns are read by name, and AppendItem drops any row whose narrative or
                  // value is empty. A DBNull column turns into an empty string through ToString.
                  AppendItem(Reader["narrative"].ToString(), Reader["value"].ToString(), Reader["style"].ToString());
               }
            } catch (Exception) {
               throw;
            } finally {
               if(Reader!=null) {
                  Reader.Close();
                  Reader.Dispose();
                  Reader=null;
               }
               if(Command!=null) {
                  Command.Dispose();
                  Command=null;
               }
            }
         }
      }
   }
}
