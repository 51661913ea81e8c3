/*
 * Loads, edits, saves and discards one role record and its list of options through stored
 * procedures, and renders it as a form. Values reach the fields either from posted form data or
 * from a database row through Populate, which always ends by pushing the fields and the echelon
 * and option lists into the template. Pack inserts when OptionGroupId is zero and updates
 * otherwise, then rewrites the role's options and clears the cached role and permission data.
 * UnPack reloads the role by Identity, and Discard reloads, deletes and records an undo command.
 * Errors from executing commands are posted to the journal instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Configuration;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework.Transform;
using Zalneza.Common.WebAppFramework.Collection;
using System.Web;

namespace Zalneza.Common.WebAppFramework
{
    public class Role : DataHandlerTemplate
    {
        /// <summary>
        /// Key of the role; zero means the role is not stored yet, and that choice drives insert
        /// versus modify in Pack and in the activity that DispatchDataToTemplate picks.
        /// </summary>
        private ushort OptionGroupId;
        private string Name;
        private string Description;
        private ushort Echelon;
        private bool Administrative;
        private bool Deleted;

        /// <summary>
        /// Option ids taken from the posted "options-values:" keys; PackRoleOptions writes exactly
        /// these ids for the role.
        /// </summary>
        private List<string> Options;

        public Role()
        {

        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Only keys that are present overwrite a field, so a partial collection leaves the other
        /// fields as they were. When Data is null or has no keys, nothing changes but the template
        /// is still refreshed.
        /// </summary>
        protected override void Populate(NameValueCollection Data)
        {
            if (Data != null && Data.HasKeys())
            {
                if (Data["option_group_id"] != null)
                {
                    // TryParse writes zero on failure, so a non-numeric id turns the role into a
                    // new one and switches Pack to insert mode.
                    ushort.TryParse(Data["option_group_id"], out OptionGroupId);
                }

                // An empty name does replace the old one, but an empty description does not.
                Name = Data["name"] != null ? Data["name"] : Name;
                Description = Data["description"] != null && !String.IsNullOrEmpty(Data["description"]) ? Data["description"] : Description;

                if (Data["echelon"] != null)
                {
                    ushort.TryParse(Data["echelon"], out Echelon);
                }
                if (Data["administrative"] != null)
                {
                    // bool.TryParse only accepts "true" or "false" in any case; a value such as
                    // "1" sets the flag to false.
                    bool.TryParse(Data["administrative"], out Administrative);
                }
                if (Data["deleted"] != null)
                {
                    bool.TryParse(Data["deleted"], out Deleted);
                }

                // The list is rebuilt on each call that has keys, so options dropped from the form
                // are also dropped from the next save.
                Options = new List<string>();
                foreach (string DataKey in Data.Keys)
                {
                    if (DataKey.StartsWith("options-values:"))
                    {
                        Options.Add(Data[DataKey]);
                    }
                }
            }

            DispatchDataToTemplate();
        }

        /// <summary>
        /// Reads only the first row, skips null and DBNull columns so they keep their current
        /// values, and hands the rest to the collection overload.
        /// </summary>
        private void Populate(IDataReader AReader)
        {
            if (AReader != null && AReader.Read())
            {
                NameValueCollection Info = new NameValueCollection();
                string Key = string.Empty;
                object Value = null;
                for (int FieldIndex = 0; FieldIndex < AReader.FieldCount; FieldIndex++)
                {
                    Key = AReader.GetName(FieldIndex);
                    Value = AReader.GetValue(FieldIndex);
                    if (!String.IsNullOrEmpty(Key) && Value != null && Value != DBNull.Value)
                    {
                        Info.Add(Key, Value.ToString());
                    }
                }
                Populate(Info);
            }
        }

        /// <summary>
        /// Any exception while filling the template is posted to the journal and swallowed, so
        /// Populate and UnPack never fail here.
        /// </summary>
        private void DispatchDataToTemplate()
        {
            try
            {
                AssignTemplateValue("option_group_id", OptionGroupId);
                AssignTemplateValue("name", Name);
                AssignTemplateValue("description", Description);
                AssignTemplateValue("echelon", Echelon);
                AssignTemplateValue("administrative", Administrative);
                AssignTemplateValue("deleted", Deleted);

                AppendCollection(new Collection.NumericCollectionHandler("echelon",0,100,5));
                AppendCollection(new Collection.OptionCollectionHandler(ADataView, true, "options"));
                AppendCollection(new Collection.RoleOptionsCollectionHandler(ADataView, OptionGroupId));

                AssignActivityIdentity("option_group_id", OptionGroupId);
                // The same OptionGroupId test as Pack: zero selects the "activity.insert" setting,
                // any other id "activity.modify".
                AssignCurrentActivity(OptionGroupId <= 0 ? ConfigurationManager.AppSettings["activity.insert"] : ConfigurationManager.AppSettings["activity.modify"]);
            }
            catch (Exception Ex)
            {
                PostEntry("SYSTEM:ERROR", Ex.Message, Severity.Error);
            }
        }

        public override string Render()
        {
            return Render(null);
        }

        /// <summary>
        /// A null transformer falls back to the HTML form. A caller without the view permission
        /// gets the object disposed, the response redirected and an empty string back.
        /// </summary>
        public override string Render(ITransform ATransformer)
        {
            if (IsAuthorized("CONFIG:OPTION_GROUP_VIEW"))
            {
                if (ATransformer != null)
                {
                    return Transform(ATransformer);
                }
                else
                {
                    return Transform(new HTMLFormTransformer());
                }
            }
            else
            {
                Dispose();
                Response.Redirect(this.Redirect);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns true only when validation passed and every role write succeeded. Failures from
        /// the role's own insert or update are reported against the "name" field, and an exception
        /// inside IsValid counts as invalid.
        /// </summary>
        public override bool Pack()
        {
            bool Valid = false;
            try
            {
                Valid = IsValid();
            }
            catch (Exception) { }

            if (Valid)
            {
                IDbCommand ADBCommand = ADataView.CreateCommand();
                ADBCommand.CommandType = CommandType.StoredProcedure;

                if (this.OptionGroupId <= 0) // insert mode
                {
                    ADBCommand.CommandText = "SP_Insert_Role";

                    Utilities.AttachParam(ADBCommand, "Name", Name, DbType.String);
                    // The Description parameter is left out entirely when it is empty.
                    if (!String.IsNullOrEmpty(Description))
                    {
                        Utilities.AttachParam(ADBCommand, "Description", Description, DbType.String);
                    }
                    Utilities.AttachParam(ADBCommand, "Echelon", Echelon, DbType.UInt16);
                    Utilities.AttachParam(ADBCommand, "Administrative", Administrative, DbType.Boolean);

                    try
                    {
                        // The new key comes from the procedure's scalar result; a null result
                        // throws here and is handled as a failed insert.
                        this.Identity = ADBCommand.ExecuteScalar().ToString();
                    }
                    catch (Exception Ex)
                    {
                        Valid = false;
                        AppendValidationError("name", Ex.Message);
                        PostEntry("SYSTEM:ERROR", Ex.Message, Severity.Error);
                    }

                    if (Valid)
                    {
                        this.PostRecent();
                        PostEntry("CONFIG:INSERTED_OPTION_GROUP", Transform(new HTMLNameValueTableTransformer()));
                    }
                }
                else // modify mode
                {
                    ADBCommand.CommandText = "SP_Modify_Role";

                    Utilities.AttachParam(ADBCommand, "OptionGroupId", OptionGroupId, DbType.UInt16);
                    Utilities.AttachParam(ADBCommand, "Name", Name, DbType.String);
                    if (!String.IsNullOrEmpty(Description))
                    {
                        Utilities.AttachParam(ADBCommand, "Description", Description, DbType.String);
                    }
                    Utilities.AttachParam(ADBCommand, "Echelon", Echelon, DbType.UInt16);
                    Utilities.AttachParam(ADBCommand, "Administrative", Administrative, DbType.Boolean);

                    try
                    {
                        ADBCommand.ExecuteNonQuery();
                        // In modify mode Identity is simply the existing key, so PackRoleOptions
                        // and later calls see the same value in both modes.
                        this.Identity = this.OptionGroupId.ToString();
                    }
                    catch (Exception Ex)
                    {
                        Valid = false;
                        AppendValidationError("name", Ex.Message);
                        PostEntry("SYSTEM:ERROR", Ex.Message, Severity.Error);
                    }
                    if (Valid)
                    {
                        // Undoable updates are recorded only after the update succeeded, before
                        // the journal entry of what changed is written.
                        AssignUndoableUpdates();
                        PostEntry("CONFIG:MODIFIED_OPTION_GROUP", Transform(new HTMLWhatChangedTableTransformer()));
                    }
                }

                if (ADBCommand != null)
                {
                    ADBCommand.Dispose();
                    ADBCommand = null;
                }

                if (Valid)
                {
                    // Options are written only after the role row exists, because they are keyed
                    // by Identity.
                    this.PackRoleOptions();
                }

                // Cached collections are cleared once validation has passed, even when a database
                // write failed.
                this.DiscardCollection();
            }

            return Valid;
        }

        /// <summary>
        /// Clears the role's options and inserts one row per entry in Options, all under one
        /// transaction. If Options is empty the clear alone is committed, leaving the role with no
        /// options.
        /// </summary>
        private void PackRoleOptions()
        {
            // Needs Identity, which Pack sets only after a successful write.
            if (ADataView != null && !String.IsNullOrEmpty(this.Identity))
            {
                IDbCommand ADBCommand = ADataView.CreateCommand();
                ADBCommand.CommandType = CommandType.StoredProcedure;
                ADBCommand.CommandText = "SP_Clear_Role_Options";
                // The clear shares the inserts' transaction, so a failed insert restores the old options.
                IDbTransaction ATransaction = ADBCommand.Transaction = ADataView.BeginTransaction();

                Utilities.AttachParam(ADBCommand, "OptionGroupId", Identity, DbType.UInt16);

                try
                {
                    ADBCommand.ExecuteNonQuery();
                }
                catch (Exception Ex)
                {
                    PostEntry("SYSTEM:ERROR", Ex.Message, Severity.Error);
                }
                finally
                {
                    if (ADBCommand != null)
                    {
                        ADBCommand.Dispose();
                        ADBCommand = null;
                    }
                }

                if (Options != null && Options.Count > 0)
                {
                    ADBCommand = ADataView.CreateCommand();
                    ADBCommand.CommandType = CommandType.StoredProcedure;
                    ADBCommand.CommandText = "SP_Insert_Role_Option";

                    bool DBTransactionSuccessful = true;
                    ADBCommand.Transaction = ATransaction;
                    foreach (string Option in Options)
                    {
                        Utilities.AttachParam(ADBCommand, "OptionGroupId", Identity, DbType.UInt16);
                        Utilities.AttachParam(ADBCommand, "OptionId", Option, DbType.UInt32);

                        try
                        {
                            ADBCommand.ExecuteNonQuery();
                            // Parameters are cleared after each successful row so the next option
                            // attaches a fresh pair on the same command.
                            ADBCommand.Parameters.Clear();
                        }
                        catch (Exception Ex)
                        {
                            PostEntry("SYSTEM:ERROR", Ex.Message, Severity.Error);
                            DBTransactionSuccessful = false;
                            // The first failing insert stops the loop, and the rollback below then
                            // undoes the clear and the earlier inserts as well.
                            break;
                        }
                    }

                    if (ADBCommand != null)
                    {
                        if (DBTransactionSuccessful)
                        {
                            ADBCommand.Transaction.Commit();
                        }
                        else
                        {
                            ADBCommand.Transaction.Rollback();
                        }
                        ADBCommand.Dispose();
                        ADBCommand = null;
                    }
                }
                else
                {
                    ATransaction.Commit();
                }
            }
        }

        /// <summary>
        /// Returns false when Identity is empty, when the query fails, or when no row is found.
        /// Otherwise the fields are reloaded and the role is added to the recent list.
        /// </summary>
        public override bool UnPack()
        {
            if (!String.IsNullOrEmpty(Identity))
            {
                IDbCommand ADBCommand = ADataView.CreateCommand();
                ADBCommand.CommandType = CommandType.StoredProcedure;
                ADBCommand.CommandText = "SP_Acquire_Role";

                Utilities.AttachParam(ADBCommand, "OptionGroupId", Identity, DbType.UInt16);

                IDataReader AReader = null;
                NameValueCollection AResultItem = null;
                try
                {
                    AReader = ADBCommand.ExecuteReader();
                    AResultItem = ReaderToCollection(AReader);
                }
                catch (Exception Ex)
                {
                    PostEntry("SYSTEM:ERROR", Ex.Message, Severity.Error);
                    return false;
                }
                finally
                {
                    if (AReader != null)
                    {
                        AReader.Close();
                        AReader.Dispose();
                        AReader = null;
                    }
                    if (ADBCommand != null)
                    {
                        ADBCommand.Dispose();
                        ADBCommand = null;
                    }
                }

                // Populate runs even when no row came back; with null it changes no field but
                // still refreshes the template.
                Populate(AResultItem);
                if (AResultItem == null)
                {
                    return false;
                }

                this.PostRecent();

                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns only the first row into a collection keyed by column name, omitting null and
        /// DBNull columns. Returns null when there is no row, which UnPack treats as not found.
        /// </summary>
        private NameValueCollection ReaderToCollection(IDataReader AReader)
        {
            if (AReader != null && AReader.Read())
            {
                NameValueCollection Info = new NameValueCollection();
                string Key = string.Empty;
                object Value = null;
                for (int FieldIndex = 0; FieldIndex < AReader.FieldCount; FieldIndex++)
                {
                    Key = AReader.GetName(FieldIndex);
                    Value = AReader.GetValue(FieldIndex);
                    if (!String.IsNullOrEmpty(Key) && Value != null && Value != DBNull.Value)
                    {
                        Info.Add(Key, Value.ToString());
                    }
                }
                return Info;
            }
            return null;
        }


        /// <summary>
        /// Needs Identity and the discard permission. It reloads the role first so the name and key
        /// are known for the undo title, the undo command and the journal entry.
        /// </summary>
        public override bool Discard()
        {
            if (!String.IsNullOrEmpty(Identity) && IsAuthorized("CONFIG:DISCARD_OPTION_GROUP"))
            {
                this.UnPack();
                AssignCurrentActivity(ConfigurationManager.AppSettings["activity.discard"]);

                IDbCommand ADBCommand = ADataView.CreateCommand();
                ADBCommand.CommandType = CommandType.StoredProcedure;
                ADBCommand.CommandText = "SP_Discard_Role";

                Utilities.AttachParam(ADBCommand, "OptionGroupId", Identity, DbType.UInt16);

                try
                {
                    ADBCommand.ExecuteNonQuery();
                }
                catch (Exception Ex)
                {
                    PostEntry("SYSTEM:ERROR", Ex.Message, Severity.Error);
                    return false;
                }
                finally
                {
                    if (ADBCommand != null)
                    {
                        ADBCommand.Dispose();
                        ADBCommand = null;
                    }
                }

                // The title takes the role through ToString, that is its Name.
                string Title = string.Format("Restore discarded {0} role.", this);
                List<string> Commands = new List<string>();
                // Recorded as plain SQL text; UndoAdapter later splits such commands on semicolons
                // outside quotes and runs them in one transaction.
                Commands.Add(string.Format("CALL SP_Restore_Discarded_Role('{0}')", this.OptionGroupId));

                AssignUndoable(Title, Commands);
                PostEntry("CONFIG:DISCARDED_OPTION_GROUP", Transform(new HTMLNameValueTableTransformer()));
                // Cached lists are cleared, and the role is removed from the recent list, only
                // after the delete succeeded.
                DiscardCollection();
                DiscardRecent();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drops the cached role list and user-role list so their next use reads the changed data
        /// again.
        /// </summary>
        private void DiscardCollection()
        {
            Collection.RoleCollectionHandler RoleCollectionHandler = new Collection.RoleCollectionHandler(this.ADataView);
            RoleCollectionHandler.Discard();
            RoleCollectionHandler.Dispose();

            Collection.UserRoleCollectionHandler UserRoleCollectionHandler = new Zalneza.Common.WebAppFramework.Collection.UserRoleCollectionHandler(this.ADataView, 0);
            UserRoleCollectionHandler.Discard();
            UserRoleCollectionHandler.Dispose();

            // The users' permission documents (DefaultSecurityHandler, options-{UserId}.xml.cache)
            // hold the roles' options, so they are built afresh at the next request.
            if (ACacheProvider != null) ACacheProvider.Discard("options-*.xml.cache");
        }

        /// <summary>
        /// Returns the role's name, which also fills the undo title in Discard.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
