/*
 * Manages one notification category record on top of the data handler base. Populate merges
 * incoming data into the fields and copies them to the template. Pack writes the fields back
 * through an insert or a modify procedure, chosen by whether the category id is zero. UnPack
 * fetches a row by Identity, and Render shows the form only to users allowed to view categories.
 * Discard reloads the row, runs the discard procedure and records a restore step as an undo
 * action. Database errors are reported through log entries and a false result.
 */
namespace Zalneza.Common.WebAppFramework.Mail {
   using System;
   using System.Data;
   using System.Collections.Specialized;
   using System.Configuration;
   using System.Web;
   using System.Web.UI;
   using System.Web.UI.WebControls;
   using Zalneza.Common.Utils;
   using Zalneza.Common.WebAppFramework;
   using Zalneza.Common.WebAppFramework.Transform;

   public class NotificationCategory : DataHandlerTemplate {
      /// <summary>
      /// Stays 0 for an unsaved category; Pack and DispatchDataToTemplate branch on this value.
      /// </summary>
      private ushort NotificationCategoryId = 0;
      private string Title;
      private bool Administrative = false;
      private string Description;
      private bool Deleted = false;

      public NotificationCategory() : base() { }

      public override void Dispose() {
         base.Dispose();
      }

      protected override void Populate(NameValueCollection Data) {
         if (Data != null && Data.HasKeys()) {
            if (Data["notification_category_id"] != null) {
               // TryParse sets the id to 0 on bad input such as "-1", which turns the record into
               // an insert.
               ushort.TryParse(Data["notification_category_id"], out NotificationCategoryId);
            }
            // A field whose key is missing is left as it was.
            Title = Data["title"] != null ? Data["title"] : Title;
            if (Data["administrative"] != null) {
               bool.TryParse(Data["administrative"], out Administrative);
            }
            // An empty description is treated like a missing one.
            Description = Data["description"] != null && !string.IsNullOrEmpty(Data["description"]) ? Data["description"] : Description;
            if (Data["deleted"] != null) {
               bool.TryParse(Data["deleted"], out Deleted);
            }
         }
         // Called even for null or empty input.
         DispatchDataToTemplate();
      }

      private void DispatchDataToTemplate() {
         try {
            this.AssignTemplateValue("notification_category_id", NotificationCategoryId);
            this.AssignTemplateValue("title", Title);
            this.AssignTemplateValue("administrative", Administrative);
            this.AssignTemplateValue("description", Description);
            this.AssignTemplateValue("deleted", Deleted);
            this.AssignActivityIdentity("notification_category_id", NotificationCategoryId);
            // Category id 0 picks activity.insert; any other id picks activity.modify.
            this.AssignCurrentActivity(NotificationCategoryId <= 0 ? ConfigurationManager.AppSettings["activity.insert"] : ConfigurationManager.AppSettings["activity.modify"]);
         } catch (Exception E) {
            // Errors here are posted to the log and not rethrown.
            this.PostEntry("SYSTEM:ERROR", E.Message, Severity.Error);
         }
      }

      public override string Render() {
         return this.Render(null);
      }
      public override string Render(ITransform ATransformer) {
         // Callers without view permission are disposed and redirected rather than shown the form.
         if (this.IsAuthorized("CONFIG:NOTIFICATION_CATEGORY_VIEW")) {
            if (ATransformer != null) {
               return Transform(ATransformer);
            } else {
               return Transform(new HTMLFormTransformer());
            }
         } else {
            this.Dispose();
            this.Response.Redirect(this.Redirect);
            return string.Empty;
         }
      }

      public override bool Pack() {
         bool Success = false;
         try {
            // Validation exceptions are caught and leave Success false.
            Success = this.IsValid();
         } catch (Exception) { }
         if (Success) {
            System.Data.IDbCommand Command = this.ADataView.CreateCommand();
            Command.CommandType = CommandType.StoredProcedure;
            // Here Administrative is sent as a boolean on both insert and update.
            if (this.NotificationCategoryId <= 0) {
               Command.CommandText = "SP_Insert_Notification_Category";
               Utilities.AttachParam(Command, "Title", this.Title, DbType.String);
               Utilities.AttachParam(Command, "Administrative", this.Administrative, DbType.Boolean);
               if (!string.IsNullOrEmpty(this.Description)) {
                  Utilities.AttachParam(Command, "Description", this.Description, DbType.String);
               }
               try {
                  // The key returned by the procedure becomes Identity.
                  this.Identity = Command.ExecuteScalar().ToString();
               } catch (Exception e) {
                  Success = false;
                  this.PostEntry("SYSTEM:ERROR", e.Message, Severity.Error);

               }
               if (Success) {
                  this.PostRecent();
                  // Only a successful insert is added to recent items and logged.
                  this.PostEntry("CONFIG:INSERTED_NOTIFICATION_CATEGORY", Transform(new HTMLNameValueTableTransformer()));
               }
            } else {
               Command.CommandText = "SP_Modify_Notification_Category";
               Utilities.AttachParam(Command, "NotificationCategoryId", this.NotificationCategoryId, DbType.UInt16);
               Utilities.AttachParam(Command, "Title", this.Title, DbType.String);
               Utilities.AttachParam(Command, "Administrative", this.Administrative, DbType.Boolean);
               if (!string.IsNullOrEmpty(this.Description)) {
                  Utilities.AttachParam(Command, "Description", this.Description, DbType.String);
               }
               try {
                  Command.ExecuteNonQuery();
                  // After an update, Identity is taken from the category id.
                  this.Identity = this.NotificationCategoryId.ToString();
               } catch (Exception e) {
                  Success = false;
                  this.PostEntry("SYSTEM:ERROR", e.Message, Severity.Error);
               }
               if (Success) {
                  // A successful update records undoable changes and logs what changed.
                  this.AssignUndoableUpdates();
                  this.PostEntry("CONFIG:MODIFIED_NOTIFICATION_CATEGORY", Transform(new HTMLWhatChangedTableTransformer()));
               }
            }
            if (Command != null) {
               Command.Dispose();
               Command = null;
            }
            // Runs after any valid Pack, even one whose database call failed.
            this.DiscardCollection();
         }
         return Success;
      }

      /// <summary>
      /// Returns false when the read failed or found no row; with no row, Populate receives null
      /// and the fields keep their prior values.
      /// </summary>
      public override bool UnPack() {
         if (!string.IsNullOrEmpty(this.Identity)) {
            System.Data.IDbCommand Command = this.ADataView.CreateCommand();
            Command.CommandType = CommandType.StoredProcedure;
            Command.CommandText = "SP_Acquire_Notification_Category";
            // The Identity string is bound to a UInt16 parameter.
            Utilities.AttachParam(Command, "NotificationCategoryId", this.Identity, DbType.UInt16);
            System.Data.IDataReader Reader = null;
            NameValueCollection NextSetOfValues = null;
            try {
               Reader = Command.ExecuteReader();
               // Only the first result row is turned into values.
               NextSetOfValues = this.ReaderToCollection(Reader);
            } catch (Exception e) {
               this.PostEntry("SYSTEM:ERROR", e.Message, Severity.Error);
               return false;
            } finally {
               if (Reader != null) {
                  Reader.Close();
                  Reader.Dispose();
                  Reader = null;
               }
               if (Command != null) {
                  Command.Dispose();
                  Command = null;
               }
            }
            // With no row found, the template is still refreshed from the old fields before false
            // is returned.
            this.Populate(NextSetOfValues);
            if (NextSetOfValues == null) return false;
            this.PostRecent();
            return true;
         }
         return false;
      }
      private NameValueCollection ReaderToCollection(System.Data.IDataReader AReader) {
         if (AReader != null && AReader.Read()) {
            NameValueCollection Row = new NameValueCollection();
            string Key = string.Empty;
            object Value = null;
            for (int FieldIndex = 0; FieldIndex < AReader.FieldCount; FieldIndex++) {
               Key = AReader.GetName(FieldIndex);
               Value = AReader.GetValue(FieldIndex);
               // Null columns are skipped, which leaves those fields unchanged when Populate runs.
               if (!string.IsNullOrEmpty(Key) && Value != null && Value != DBNull.Value) {
                  Row.Add(Key, Value.ToString());
               }
            }
            return Row;
         }
         return null;
      }

      public override bool Discard() {
         // Requires both an Identity and the discard permission; otherwise it returns false with
         // no database call.
         if (!string.IsNullOrEmpty(this.Identity) && this.IsAuthorized("CONFIG:DISCARD_NOTIFICATION_CATEGORY")) {
            // Reloading first fills Title and the id that the restore call and the audit entry
            // use.
            this.UnPack();
            this.AssignCurrentActivity(ConfigurationManager.AppSettings["activity.discard"]);
            System.Data.IDbCommand Command = this.ADataView.CreateCommand();
            Command.CommandType = CommandType.StoredProcedure;
            Command.CommandText = "SP_Discard_Notification_Category";
            Utilities.AttachParam(Command, "NotificationCategoryId", this.Identity, DbType.UInt16);
            try {
               Command.ExecuteNonQuery();
            } catch (Exception e) {
               this.PostEntry("SYSTEM:ERROR", e.Message, Severity.Error);
               return false;
            } finally {
               if (Command != null) {
                  Command.Dispose();
                  Command = null;
               }
            }
            // ToString gives the title, so the text reads like "Restore discarded Billing
            // notification category.".
            string Description = string.Format("Restore discarded {0} notification category.", this);
            System.Collections.Generic.List<string> ChangeList = new System.Collections.Generic.List<string>();
            // The restore call embeds the numeric id; id 5 gives "CALL
            // SP_Restore_Discarded_Notification_Category('5')".
            ChangeList.Add(string.Format("CALL SP_Restore_Discarded_Notification_Category('{0}')", this.NotificationCategoryId));
            // The undo and audit entries are posted only once the discard procedure has succeeded.
            this.AssignUndoable(Description, ChangeList);
            this.PostEntry("CONFIG:DISCARDED_NOTIFICATION_CATEGORY", Transform(new HTMLNameValueTableTransformer()));
            this.DiscardCollection();
            // After a successful discard, the record is removed from the recent list.
            this.DiscardRecent();
            return true;
         }
         return false;
      }
      private void DiscardCollection() {
      }

      /// <summary>
      /// Returns the title, which appears in the undo description.
      /// </summary>
      public override string ToString() {
         return this.Title;
      }

   }
}
