using System;
using System.Data;
using System.Configuration;
using System.Collections.Specialized;
using System.Collections.Generic;

using Zalneza.Common.Database;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework;
using Zalneza.Common.WebAppFramework.Collection;
using Zalneza.Common.WebAppFramework.Transform;

namespace Zalneza.Common.WebAppFramework
{
    /// <summary>
    /// A complex class that encapsulates the different states and operations that an Action may encounter 
    /// when performing the different types of action based on the rules mentioned in the interface.
    /// </summary>
    public class Action : DataHandlerTemplate
    {
        /// <summary>
        /// UnpackedActionId holds the key as it was loaded; empty means a new action, set means the
        /// key may be renamed from this value.
        /// </summary>
        private string ActionId = null;
        private string UnpackedActionId = null;
        private string Title = null;
        private string Description = null;
        /// <summary>
        /// Black is the default display colour when none is supplied.
        /// </summary>
        private string DisplayColor = "#000000";
        private bool Deleted = false;

        /// <summary>
        /// Default Action Constructor for the Action object class.
        /// </summary>
        public Action() : base() { }

        /// <summary>
        /// Provides the context sensitive dispose operation needed to
        /// release the connection and resources holden by the object as to 
        /// save IO, Memory, and Network resources. Copied from the old framework.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Populate the information stored in the NameValueCollection inside
        /// of the internal members stored by this class.
        /// </summary>
        /// <param name="Data">The information that is to be duplcated into the local members.</param>
        protected override void Populate(NameValueCollection Data)
        {
            if (Data != null && Data.HasKeys())
            {
                // Only fields present in Data overwrite members, so a partial collection keeps
                // earlier values.
                ActionId = (Data["action_id"] != null) ? Data["action_id"] : ActionId;
                UnpackedActionId = (Data["unpacked_action_id"] != null) ? Data["unpacked_action_id"] : UnpackedActionId;
                Title = (Data["title"] != null) ? Data["title"] : Title;
                // An empty description is ignored here, unlike the other fields, and the previous
                // value is kept.
                Description = (Data["description"] != null && string.IsNullOrEmpty(Data["description"]) == false) ? Data["description"] : Description;
                DisplayColor = (Data["display_color"] != null) ? Data["display_color"] : DisplayColor;

                // An unparsable flag sets Deleted to false, because TryParse writes false when it
                // fails.
                if (Data["deleted"] != null) { bool.TryParse(Data["deleted"], out Deleted); }
            }

            // Runs even when Data is null, so the template always matches the current members.
            DispatchDataToTemplate();
        }

        /// <summary>
        /// Dispatch the information in this action's local members into the template.
        /// </summary>
        private void DispatchDataToTemplate()
        {
            try
            {
                AssignTemplateValue("action_id", ActionId);
                AssignTemplateValue("unpacked_action_id", UnpackedActionId);
                AssignTemplateValue("title", Title);
                AssignTemplateValue("description", Description);
                AssignTemplateValue("display_color", DisplayColor);
                AssignTemplateValue("deleted", Deleted);

                AssignActivityIdentity("action_id", ActionId);
                // The activity is chosen by whether an original key exists: insert when none,
                // modify otherwise.
                AssignCurrentActivity(string.IsNullOrEmpty(UnpackedActionId) ?
                    ConfigurationManager.AppSettings["activity.insert"] :
                    ConfigurationManager.AppSettings["activity.modify"]);
            }
            catch (Exception ex)
            {
                PostEntry("SYSTEM:ERROR", ex.Message, Severity.Error);
            }
        }

        /// <summary>
        /// Performs the operations needed to perform class level validations by overriding the method inside of 
        /// the <c>DefaultTemplate</c> base class in favor of additional checking.
        /// </summary>
        /// <param name="DatumName">The name of the datum to be checked against the <c>Datum</c> contents.</param>
        /// <param name="Datum">The name of the datum that is to be checked against the <c>DatumName</c> member.</param>
        /// <param name="Value">The value that is to be preserved in the template in the event of a error.</param>
        /// <returns><c>true</c> if the validation passed, otherwise <c>false</c>.</returns>
        protected override bool IsValidCustom(string DatumName, string Datum, string Value)
        {
            bool bValidated = true;

            // Keys are matched in lower case, so "Action_Id:Unique" selects the same check as
            // "action_id:unique".
            string CustomValidationTarget = string.Format("{0}:{1}", DatumName.ToLower(), Datum.ToLower());

            switch (CustomValidationTarget)
            {
                case "action_id:unique":
                    bValidated = IsActionIdUnique();
                    break;
            }

            return bValidated;
        }

        /// <summary>
        /// Performs the operations needed to ensure that a given action primary key does not reference an existing key
        /// in the database.
        /// </summary>
        /// <returns><c>true</c> if the action id is unique, otherwise <c>false</c>.</returns>
        private bool IsActionIdUnique()
        {
            bool bIsUnique = false;

            IDbCommand ACommand = ADataView.CreateCommand();

            ACommand.CommandType = CommandType.Text;
            ACommand.CommandText = "SELECT [dbo].FUNC_Is_Action_Unique(@AnOriginalActionId, @ActionId)";

            // The original key is passed as well as the new one, so the check can account for the
            // action's own key when it is kept unchanged.
            Utilities.AttachParam(ACommand, "AnOriginalActionId", UnpackedActionId, DbType.String);
            Utilities.AttachParam(ACommand, "ActionId", ActionId, DbType.String);

            try
            {
                // Any error, including a null result, counts as not unique, so a failed check
                // rejects the save.
                bIsUnique = (bool)ACommand.ExecuteScalar();
            }
            catch (Exception ex)
            {
                bIsUnique = false;
                PostEntry("SYSTEM:ERROR", ex.Message, Severity.Error);
            }
            finally
            {
                if (ACommand != null) { ACommand.Dispose(); ACommand = null; }
            }

            return bIsUnique;
        }

        /// <summary>
        /// Performs the operations needed to render an instance of this class to an html table.
        /// </summary>
        /// <returns>An <c>HTML</c> table string, otherwise <c>string.Empty</c> if the operation was not allowed or otherwise failed.</returns>
        public override string Render()
        {
            return Render(null);
        }

        /// <summary>
        /// Performs the operations needed to render an instance of this class to a transformer derrived output format.
        /// </summary>
        /// <param name="ATransformer">The transform to use in the rendering process.</param>
        /// <returns>An html string represtative of the item, otherwise <c>string.Empty</c>.</returns>
        public override string Render(ITransform ATransformer)
        {
            if (IsAuthorized("CONFIG:ACTION_VIEW"))
            {
                if (ATransformer != null)
                    return Transform(ATransformer);
                else
                    return Transform(new HTMLFormTransformer());
            }
            else
            {
                // Disposed before the redirect because Response.Redirect may end the request
                // without returning.
                Dispose();
                Response.Redirect(Redirect);
                return string.Empty;
            }
        }

        /// <summary>
        /// Performs the operations needed to pack the values stored in a local <c>Action</c> 
        /// instance into the database.
        /// </summary>
        /// <returns><c>true</c> if the packing was successful, otherwise <c>false</c>.</returns>
        public override bool Pack()
        {
            bool bDataIntegrity = false;

            try
            {
                // A validation exception counts as invalid data, so nothing is written.
                bDataIntegrity = IsValid();
            }
            catch (Exception)
            {
            }

            if (bDataIntegrity == true)
            {
                IDbCommand ACommand = ADataView.CreateCommand();

                ACommand.CommandType = CommandType.StoredProcedure;

                if (string.IsNullOrEmpty(UnpackedActionId) == true)
                {
                    ACommand.CommandText = "SP_Insert_Action";

                    Utilities.AttachParam(ACommand, "ActionId", ActionId, DbType.String);
                    Utilities.AttachParam(ACommand, "Title", Title, DbType.String);

                    // Description is sent only when non-empty, leaving the procedure's own default
                    // in effect.
                    if (string.IsNullOrEmpty(Description) == false)
                        Utilities.AttachParam(ACommand, "Description", Description, DbType.String);

                    Utilities.AttachParam(ACommand, "DisplayColor", DisplayColor, DbType.String);

                    try
                    {
                        // Because the primary key is not provided by the sequencer and we provide the id, the id is already known. 
                        // Because we do not want to query the execute the function to retrieve it, we avoid the query.
                        ACommand.ExecuteNonQuery();
                        // The key is supplied by the caller, so Identity is set from it without
                        // reading it back from the database.
                        Identity = ActionId;
                    }
                    catch (Exception ex)
                    {
                        bDataIntegrity = false;
                        // A database error is reported against action_id, so the form shows it
                        // next to the key field.
                        AppendValidationError("action_id", ex.Message);
                        PostEntry("SYSTEM:ERROR", ex.Message, Severity.Error);
                    }

                    if (bDataIntegrity == true)
                    {
                        // Runs only after a successful insert, so a failed insert leaves no recent
                        // entry or journal entry.
                        PostRecent();
                        PostEntry("CONFIG:INSERTED_ACTION", Transform(new HTMLNameValueTableTransformer()));
                    }
                }
                else
                {
                    ACommand.CommandText = "SP_Modify_Action";

                    // The original key locates the row while ActionId carries the possibly renamed
                    // key.
                    Utilities.AttachParam(ACommand, "UnpackedActionId", UnpackedActionId, DbType.String);
                    Utilities.AttachParam(ACommand, "ActionId", ActionId, DbType.String);
                    Utilities.AttachParam(ACommand, "Title", Title, DbType.String);

                    if (string.IsNullOrEmpty(Description) == false)
                        Utilities.AttachParam(ACommand, "Description", Description, DbType.String);

                    Utilities.AttachParam(ACommand, "DisplayColor", DisplayColor, DbType.String);

                    try
                    {
                        ACommand.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        bDataIntegrity = false;
                        AppendValidationError("action_id", ex.Message);
                        PostEntry("SYSTEM:ERROR", ex.Message, Severity.Error);
                    }

                    if (bDataIntegrity == true)
                    {
                        // The undo data must be assigned before the entry is posted, so the
                        // journal can attach it.
                        AssignUndoableUpdates();
                        PostEntry("CONFIG:MODIFIED_ACTION", Transform(new HTMLWhatChangedTableTransformer()));
                    }
                }

                if (ACommand != null)
                {
                    ACommand.Dispose();
                    ACommand = null;
                }

                // The cached list is cleared after any valid attempt, even one where the database
                // write failed.
                DiscardCollection();
            }

            return bDataIntegrity;
        }

        /// <summary>
        /// Performs the operations needed to unpack incoming information into a <c>Action</c>
        /// instance based on the primary key that has been determined by the call of 
        /// member <c>Determine()</c>.
        /// </summary>
        /// <returns>A boolean value being <c>true</c> if the action was unpacked successfully, otherwise <c>false</c>.</returns>
        public override bool UnPack()
        {
            if (string.IsNullOrEmpty(Identity) == false)
            {
                // Create Command Object to Interface with Database
                IDbCommand ACommand = ADataView.CreateCommand();

                ACommand.CommandType = CommandType.StoredProcedure;
                ACommand.CommandText = "SP_Acquire_Action";

                Utilities.AttachParam(ACommand, "ActionId", Identity, DbType.String);

                IDataReader AReader = null;
                NameValueCollection AnInformationCollection = null;

                try
                {
                    AReader = ACommand.ExecuteReader();

                    // The data reader should have an updated recordset if no exception
                    // was caught. Populate the <CODE>Action</CODE> with the result.
                    AnInformationCollection = ReaderToCollection(AReader);
                }
                catch (Exception ex)
                {
                    PostEntry("SYSTEM:ERROR", ex.Message, Severity.Error);
                    return false;
                }
                finally
                {
                    if (AReader != null) { AReader.Close(); AReader.Dispose(); AReader = null; }
                    if (ACommand != null) { ACommand.Dispose(); ACommand = null; }
                }

                // Don't want to perform this method call inside the prior try-finally because it 
                // can effect the stored procedure in the database long after the data reader has been closed.
                // With no row, Populate only refreshes the template; nothing is posted as recent.
                Populate(AnInformationCollection);
                if (AnInformationCollection == null) { return false; }
                PostRecent();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Performs the operations needed to package an action reader's information into a name value collection.
        /// </summary>
        /// <param name="AReader">The reader that contains all of the data.</param>
        /// <returns>A name value collection containing all of the information from the result set.</returns>
        private NameValueCollection ReaderToCollection(IDataReader AReader)
        {
            // Only the first row is read; null and DBNull fields are left out, so Populate keeps
            // the current values for those fields.
            if (AReader != null && AReader.Read())
            {
                NameValueCollection AnInformationCollection = new NameValueCollection();

                string FieldName = string.Empty;
                object FieldValue = null;

                for (int FieldIndex = 0; FieldIndex < AReader.FieldCount; FieldIndex++)
                {
                    FieldName = AReader.GetName(FieldIndex);
                    FieldValue = AReader.GetValue(FieldIndex);

                    if (string.IsNullOrEmpty(FieldName) == false && 
                        FieldValue != null && FieldValue != DBNull.Value)
                            AnInformationCollection.Add(FieldName, FieldValue.ToString());                    
                }

                return AnInformationCollection;
            }

            return null;
        }

        /// <summary>
        /// Performs the operations needed to flag the action being held by this class as 
        /// being discarded.
        /// </summary>
        /// <returns>A boolean value that is <c>true</c> if the operation succeeded, otherwise <c>false</c>.</returns>
        public override bool Discard()
        {
            if (string.IsNullOrEmpty(Identity) == false && IsAuthorized("CONFIG:DISCARD_ACTION"))
            {
                // Loaded first so ActionId and the journal narrative describe the action being
                // discarded.
                UnPack();

                // The activity is set after UnPack, which would otherwise replace it with insert
                // or modify.
                AssignCurrentActivity(ConfigurationManager.AppSettings["activity.discard"]);

                IDbCommand ACommand = ADataView.CreateCommand();

                ACommand.CommandType = CommandType.StoredProcedure;
                ACommand.CommandText = "SP_Discard_Action";

                Utilities.AttachParam(ACommand, "ActionId", Identity, DbType.String);

                try
                {
                    ACommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    PostEntry("SYSTEM:ERROR", ex.Message, Severity.Error);
                    return false;
                }
                finally
                {
                    if (ACommand != null) { ACommand.Dispose(); ACommand = null; }
                }

                // The format string uses ToString, which returns ActionId.
                string UndoTitle = String.Format("Restore discarded {0} action.", this);
                List<string> UndoInstructions = new List<string>();

                // Single quotes are doubled so a key containing a quote stays one SQL string
                // literal, for example O'Neil becomes 'O''Neil'.
                UndoInstructions.Add(String.Format("CALL SP_Restore_Discarded_Action('{0}')", (ActionId ?? string.Empty).Replace("'", "''")));
                AssignUndoable(UndoTitle, UndoInstructions);

                // Posted only when the discard procedure succeeded.
                PostEntry("CONFIG:DISCARDED_ACTION", Transform(new HTMLNameValueTableTransformer()));

                DiscardCollection();
                DiscardRecent();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Performs the operations needed to discard a stale collection so that the system does not
        /// recalled outdated information.
        /// </summary>
        private void DiscardCollection()
        {
            // Disposal closes the collection handler, while the shared connection stays with this
            // object.
            using (ActionCollectionHandler AnActionCollection = new ActionCollectionHandler(ADataView))
            {
                AnActionCollection.Discard();
            }
        }

        /// <summary>
        /// Performs the operation needed to perform a serialization operation. Useful for centralizing error log 
        /// messages and trouble shooting.
        /// </summary>
        /// <returns>A string representative of what this class instance holds.</returns>
        public override string ToString()
        {
            return ActionId;
        }
    }
}
