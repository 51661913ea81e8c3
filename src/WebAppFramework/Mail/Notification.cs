/*
 * Handles one notification record as a form-backed data handler. Populate merges incoming
 * name/value data into the fields and pushes them to the template, and Render shows the form to
 * authorized users. Pack inserts or updates the row through stored procedures, depending on
 * whether an id is known. UnPack reloads a row by the base class's Identity, and Discard reloads
 * the row, deletes it and records an undo entry that calls a restore procedure. Database failures
 * are posted as log entries rather than thrown.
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

   public class Notification : DataHandlerTemplate {
      /// <summary>
      /// Zero marks an unsaved record. Pack then inserts, and DispatchDataToTemplate picks the
      /// insert activity.
      /// </summary>
      private ushort NotificationId = 0;
      private ushort NotificationCategoryId = 0;
      private string Identifier;
      private string Category;
      private bool Administrative = false;
      private string Title;
      private string Description;
      private bool Deleted = false;

      public Notification() : base() { }

      public override void Dispose() {
         base.Dispose();
      }

      protected override void Populate(NameValueCollection Data) {
         if (Data != null && Data.HasKeys()) {
            if (Data["notification_id"] != null) {
               // TryParse writes its out argument even on failure. So "abc" or "70000", which is
               // out of range for ushort, resets the id to 0.
               ushort.TryParse(Data["notification_id"], out NotificationId);
            }
            if (Data["notification_category_id"] != null) {
               ushort.TryParse(Data["notification_category_id"], out NotificationCategoryId);
            }
            // Absent keys keep the current value, so a partial collection updates only the fields
            // it names.
            Identifier = Data["identifier"] != null ? Data["identifier"] : Identifier;
            Category = Data["category"] != null ? Data["category"] : Category;
            if (Data["administrative"] != null) {
               bool.TryParse(Data["administrative"], out Administrative);
            }
            Title = Data["title"] != null ? Data["title"] : Title;
            // Description also ignores an empty string, so Populate cannot clear it.
            Description = Data["description"] != null && !string.IsNullOrEmpty(Data["description"]) ? Data["description"] : Description;
            if (Data["deleted"] != null) {
               bool.TryParse(Data["deleted"], out Deleted);
            }
         }
         // The template is refreshed even for null or empty data, using the current field values.
         DispatchDataToTemplate();
      }

      private void DispatchDataToTemplate() {
         try {
            this.AssignTemplateValue("notification_id", NotificationId);
            this.AssignTemplateValue("notification_category_id", NotificationCategoryId);
            this.AssignTemplateValue("identifier", Identifier);
            this.AssignTemplateValue("category", Category);
            this.AssignTemplateValue("administrative", Administrative);
            this.AssignTemplateValue("title", Title);
            this.AssignTemplateValue("description", Description);
            this.AssignTemplateValue("deleted", Deleted);
            this.AssignActivityIdentity("notification_id", NotificationId);
            // An id of 0 selects the activity.insert setting, and any other id selects
            // activity.modify.
            this.AssignCurrentActivity(NotificationId <= 0 ? ConfigurationManager.AppSettings["activity.insert"] : ConfigurationManager.AppSettings["activity.modify"]);
         } catch (Exception E) {
            // A failure while assigning template values is logged, so Populate still returns
            // normally.
            this.PostEntry("SYSTEM:ERROR", E.Message, Severity.Error);
         }
      }

      protected override bool IsValidCustom(string DatumName, string Datum, string Value) {
         bool Valid = true;
         // Keys join the datum name and the rule in lower case, so "Identifier" with "Unique"
         // gives "identifier:unique".
         string Validation = string.Format("{0}:{1}", DatumName.ToLower(), Datum.ToLower());
         switch (Validation) {
            case "identifier:unique":
            default:
               break;
         }
         return Valid;
      }

      public override string Render() {
         return this.Render(null);
      }
      public override string Render(ITransform ATransformer) {
         // Users without the view permission are disposed and sent to the base class's Redirect
         // target, and get an empty string if Redirect returns.
         if (this.IsAuthorized("CONFIG:NOTIFICATION_VIEW")) {
            if (ATransformer != null) {
               return Transform(ATransformer);
            } else {
               // With no transformer, the record renders as an HTML form.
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
            // An exception from validation counts as invalid, so Pack returns false without
            // touching the database.
            Success = this.IsValid();
         } catch (Exception) { }
         if (Success) {
            System.Data.IDbCommand Command = this.ADataView.CreateCommand();
            Command.CommandType = CommandType.StoredProcedure;
            // An id of 0 inserts a row, and the procedure's scalar result becomes the new
            // Identity. Any other id updates the existing row.
            if (this.NotificationId <= 0) {
               Command.CommandText = "SP_Insert_Notification";
               Utilities.AttachParam(Command, "NotificationCategoryId", this.NotificationCategoryId, DbType.UInt16);
               Utilities.AttachParam(Command, "Identifier", this.Identifier, DbType.String);
               Utilities.AttachParam(Command, "Title", this.Title, DbType.String);
               // Description is sent only when non-empty; otherwise the procedure gets no
               // Description parameter.
               if (!string.IsNullOrEmpty(this.Description)) {
                  Utilities.AttachParam(Command, "Description", this.Description, DbType.String);
               }
               try {
                  // A null scalar result throws here and is logged as a failed insert.
                  this.Identity = Command.ExecuteScalar().ToString();
               } catch (Exception e) {
                  Success = false;
                  this.PostEntry("SYSTEM:ERROR", e.Message, Severity.Error);

               }
               if (Success) {
                  this.PostRecent();
                  // A successful insert is added to the recent list and logged as a name/value
                  // table.
                  this.PostEntry("CONFIG:INSERTED_NOTIFICATION", Transform(new HTMLNameValueTableTransformer()));
               }
            } else {
               Command.CommandText = "SP_Modify_Notification";
               Utilities.AttachParam(Command, "NotificationId", this.NotificationId, DbType.UInt16);
               Utilities.AttachParam(Command, "NotificationCategoryId", this.NotificationCategoryId, DbType.UInt16);
               Utilities.AttachParam(Command, "Identifier", this.Identifier, DbType.String);
               Utilities.AttachParam(Command, "Title", this.Title, DbType.String);
               if (!string.IsNullOrEmpty(this.Description)) {
                  Utilities.AttachParam(Command, "Description", this.Description, DbType.String);
               }
               try {
                  Command.ExecuteNonQuery();
                  this.Identity = this.NotificationId.ToString();
               } catch (Exception e) {
                  Success = false;
                  this.PostEntry("SYSTEM:ERROR", e.Message, Severity.Error);
               }
               if (Success) {
                  // Only a successful update records undoable changes and a what-changed audit
                  // entry.
                  this.AssignUndoableUpdates();
                  this.PostEntry("CONFIG:MODIFIED_NOTIFICATION", Transform(new HTMLWhatChangedTableTransformer()));
               }
            }
            // The command is disposed after either branch, including when execution failed.
            if (Command != null) {
               Command.Dispose();
               Command = null;
            }
            // DiscardCollection runs after every valid Pack, whether or not the database step
            // succeeded.
            this.DiscardCollection();
         }
         return Success;
      }

      /// <summary>
      /// Loads the record named by Identity and repopulates the fields. It returns false when the
      /// read failed or found no row; with no row, Populate receives null and the fields keep their
      /// prior values.
      /// </summary>
      public override bool UnPack() {
         if (!string.IsNullOrEmpty(this.Identity)) {
            System.Data.IDbCommand Command = this.ADataView.CreateCommand();
            Command.CommandType = CommandType.StoredProcedure;
            Command.CommandText = "SP_Acquire_Notification";
            // Identity is passed as text in a parameter typed UInt16.
            Utilities.AttachParam(Command, "NotificationId", this.Identity, DbType.UInt16);
            System.Data.IDataReader Reader = null;
            NameValueCollection NextSetOfValues = null;
            try {
               Reader = Command.ExecuteReader();
               // Only the first row of the result is read.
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
            // Populate runs after the reader is closed. With no row, it still refreshes the
            // template from the existing fields.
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
            // Each column becomes an entry under its column name. DBNull columns are left out, so
            // Populate keeps the current field value for them.
            for (int FieldIndex = 0; FieldIndex < AReader.FieldCount; FieldIndex++) {
               Key = AReader.GetName(FieldIndex);
               Value = AReader.GetValue(FieldIndex);
               if (!string.IsNullOrEmpty(Key) && Value != null && Value != DBNull.Value) {
                  Row.Add(Key, Value.ToString());
               }
            }
            return Row;
         }
         return null;
      }

      public override bool Discard() {
         // Both an Identity and the discard permission are required; otherwise nothing happens and
         // false is returned.
         if (!string.IsNullOrEmpty(this.Identity) && this.IsAuthorized("CONFIG:DISCARD_NOTIFICATION")) {
            // The record is reloaded first so that the description, the restore call and the audit
            // entry use its stored values.
            this.UnPack();
            this.AssignCurrentActivity(ConfigurationManager.AppSettings["activity.discard"]);
            System.Data.IDbCommand Command = this.ADataView.CreateCommand();
            Command.CommandType = CommandType.StoredProcedure;
            Command.CommandText = "SP_Discard_Notification";
            Utilities.AttachParam(Command, "NotificationId", this.Identity, DbType.UInt16);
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
            // The description uses ToString, which gives the identifier, as in "Restore discarded
            // welcome notification.".
            string Description = string.Format("Restore discarded {0} notification.", this);
            System.Collections.Generic.List<string> ChangeList = new System.Collections.Generic.List<string>();
            // The undo step is a single restore call carrying the numeric id; id 12 gives "CALL
            // SP_Restore_Discarded_Notification('12')".
            ChangeList.Add(string.Format("CALL SP_Restore_Discarded_Notification('{0}')", this.NotificationId));
            // The undo entry and the audit entry are recorded only once the discard procedure has
            // succeeded.
            this.AssignUndoable(Description, ChangeList);
            this.PostEntry("CONFIG:DISCARDED_NOTIFICATION", Transform(new HTMLNameValueTableTransformer()));
            this.DiscardCollection();
            // After a successful discard, the record is also removed from the recent list.
            this.DiscardRecent();
            return true;
         }
         return false;
      }
      private void DiscardCollection() {
      }

      /// <summary>
      /// Returns the identifier, which Discard puts in its undo description. It is null until set.
      /// </summary>
      public override string ToString() {
         return this.Identifier;
      }
 
   }
}
