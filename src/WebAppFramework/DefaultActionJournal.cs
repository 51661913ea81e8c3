using System;
using System.Data;
using System.Globalization;
using System.Web;
using System.Web.SessionState;
using System.Configuration;
using System.Collections.Generic;

using Zalneza.Common.Utils;
using Zalneza.Common.Persistence;
using Zalneza.Common.Database;

namespace Zalneza.Common.WebAppFramework
{
    /// <summary>
    /// The default action journal provided by the framework. This implementation requires
    /// access to the database via a postentry node.
    /// </summary>
    public class DefaultActionJournal : IActionJournal
    {
        /// <summary>
        /// Helper structure that allows the action journal to work easier with the affected items
        /// without having to rely on complex structure and enumerable types.
        /// </summary>
        private struct AffectedItem
        {
            public string FieldName;
            public object Value;
            public DbType Type;
        }

        private string ActionId = string.Empty;

        private const string MODULE_PRIMARY_KEY_NAME = "ModuleId";

        private UInt64 UserId = 0;
        private UInt16 ModuleId = 0;

        /// <summary>
        /// Affected items become extra procedure parameters and are cleared by Reset after every
        /// post.
        /// </summary>
        private List<AffectedItem> AffectedItems = null;
        
        private string UndoNarrative = null;
        private List<String> UndoInstructions = null;

        private IDbConnection ADataView = null;

        private HttpRequest Request = null;
        private HttpSessionState Session = null;
        
        /// <summary>
        /// Default constructor for the action journal.
        /// </summary>
        public DefaultActionJournal(IDbConnection AnIDbConnection) : base()
        {
            // The connection is borrowed from the caller, who keeps responsibility for disposing
            // it.
            ADataView = AnIDbConnection;

            Initialize();
        }

        /// <summary>
        /// Initializes the action journal instance by attempting to figure out
        /// information about the user that is using the system to operate various
        /// operations.
        /// </summary>
        private void Initialize()
        {
            AffectedItems = new List<AffectedItem>();

            // With no HTTP context, Request stays null and the remote IP and user agent are left
            // out.
            try { Request = HttpContext.Current.ApplicationInstance.Request; }
            catch (Exception) { Request = null; }        

            DetermineUserId();
        }

        /// <summary>
        /// Performs the operations needed to determine the user id of the user
        /// logged into the system.
        /// </summary>
        private void DetermineUserId()
        {
            try { Session = HttpContext.Current.ApplicationInstance.Session; }
            catch(Exception) { Session = null; }

            // Without a session UserId stays zero, and PostEntry will then write nothing to the
            // database.
            if(Session == null)
                return;

            string SessionKey = null;
            
            try {
                 SessionKey = ConfigurationManager.AppSettings["session.userid.store"];
            } catch(Exception) {
                SessionKey = null;
            }

            if(string.IsNullOrEmpty(SessionKey))
                return;

            // A missing or non-numeric value leaves UserId at zero.
            UInt64.TryParse(Convert.ToString(Session[SessionKey]), out UserId);
        }

        /// <summary>
        /// Performs the operations needed to post an informational entry into the action journal.
        /// </summary>
        /// <param name="ActionId">The action that the journal entry corresponds with in the repository.</param>
        /// <param name="Narrative">The narrative of the journal entry that is to be posted into the repository.</param>
        /// <returns><code>true</code> if the operation was successful, otherwise <code>false</code>.</returns>
        public bool PostEntry(string ActionId, string Narrative)
        {
            return PostEntry(ActionId, Narrative, Severity.Informational);
        }

        /// <summary>
        /// Performs the operations needed to post an informational entry into the action journal.
        /// </summary>
        /// <param name="ActionId">The action that the journal entry corresponds with in the repository.</param>
        /// <param name="Narrative">The narrative of the journal entry that is to be posted into the repository.</param>
        /// <returns><code>true</code> if the operation was successful, otherwise <code>false</code>.</returns>
        public bool PostEntry(string ActionId, string Narrative, Severity EntrySeverity)
        {
            bool bPosted = false;

            // An entry is written only for a signed-in user with a connection and a non-empty
            // action and narrative; otherwise it goes to DispatchEventLogMessage.
            if (ADataView != null && string.IsNullOrEmpty(ActionId) == false && string.IsNullOrEmpty(Narrative) == false && UserId > 0)
            {
                // This sets the member ActionId, which is different from the parameter of the same
                // name.
                ExtractActionAndModule(ActionId);

                if (string.IsNullOrEmpty(this.ActionId) == false && ModuleId > 0)
                {
                    IDbCommand ACommand = ADataView.CreateCommand();

                    ACommand.CommandType = CommandType.StoredProcedure;
                    ACommand.CommandText = "SP_Post_Entry";

                    // The full "MODULE:ACTION" parameter is sent as ActionId, not just the part
                    // after the colon.
                    AssembleDefaultParams(ACommand, ActionId, Narrative);
                    AssembleAffectedItemParams(ACommand);
                    AssembleUndoParams(ACommand);

                    try
                    {
                        ACommand.ExecuteNonQuery();
                        bPosted = true;
                    }
                    catch (Exception)
                    {
                        bPosted = false;
                    }
                    finally
                    {
                        if (ACommand != null) ACommand.Dispose();
                    }
                }
            }
            else
            {
                DispatchEventLogMessage(ActionId, Narrative, EntrySeverity);
            }
            
            // Runs on every path, so affected items and undo data set for one entry never carry
            // over to the next.
            Reset();

            return bPosted;
        }

        /// <summary>
        /// Performs the operations needed to dispatch an event log message.
        /// </summary>
        /// <param name="ActionId">The action of the message that is to be logged.</param>
        /// <param name="Narrative">The narrative of the entry that is to be logged.</param>
        /// <param name="EntrySeverity">The severitiy of the entry as to determine the event log level.</param>
        private void DispatchEventLogMessage(string ActionId, string Narrative, Severity EntrySeverity)
        {
        }

        /// <summary>
        /// Performs the operations required to extract the module primary key as well as the action id. These operations will
        /// only execute if the module has not already been assigned to the action journal.
        /// </summary>
        /// <param name="Source">The source module:action items.</param>
        private void ExtractActionAndModule(string Source)
        {
            if (string.IsNullOrEmpty(Source) == false)
            {
                string[] Pieces = Source.Split(':');

                // "CONFIG:INSERTED_ACTION" resolves the module from "CONFIG" unless a ModuleId
                // affected item already set it.
                ModuleId = (ModuleId <= 0 && Pieces.Length == 2) ? QueryModuleIdByNamespace(Pieces[0]) : ModuleId;
                // A source with no colon keeps its whole value; one with more than one colon
                // yields an empty id and nothing is posted.
                ActionId = (Pieces.Length == 2) ? Pieces[1] : (Pieces.Length == 1) ? Pieces[0] : string.Empty;
            }
        }

        /// <summary>
        /// Peforms the operations necessary to extract the module id using a given namespace.
        /// </summary>
        /// <param name="ModuleNamespace">The namespace to be queried against.</param>
        /// <returns>The module id found for the namespace, otherwise the current module id.</returns>
        private UInt16 QueryModuleIdByNamespace(string ModuleNamespace)
        {
            UInt16 AnId = ModuleId;

            if (ADataView != null && ModuleId <= 0 && string.IsNullOrEmpty(ModuleNamespace) == false)
            {
                IDbCommand ACommand = ADataView.CreateCommand();

                ACommand.CommandType = CommandType.Text;
                ACommand.CommandText = "SELECT [dbo].FUNC_Acquire_Module_Id_From_Namespace(@ANamespace)";

                Utilities.AttachParam(ACommand, "ANamespace", ModuleNamespace, DbType.String);

                try
                {
                    // A null or non-numeric result leaves AnId at zero, so the entry is skipped.
                    AnId = UInt16.Parse(ACommand.ExecuteScalar().ToString());
                }
                catch (Exception) { /* Do not care and do not want to propegate it */ }
                finally
                {
                    if (ACommand != null) ACommand.Dispose();
                }
            }

            return AnId;
        }

        /// <summary>
        /// Performs the operations needed to build a set of default params that all calls to this class are
        /// all going to use.
        /// </summary>
        /// <param name="ACommand">The command object to export the params into.</param>
        /// <param name="ActionId">The action that is to be performed against.</param>
        /// <param name="Narrative">The contents of the journal entry.</param>
        private void AssembleDefaultParams(IDbCommand ACommand, string ActionId, string Narrative)
        {
            if (ACommand != null)
            {
                // A caller-supplied UserId affected item replaces the session user id, so the
                // parameter is not added twice.
                if(AffectedItemExists("UserId") == false)
                    Utilities.AttachParam(ACommand, "UserId", UserId, DbType.UInt64);

                Utilities.AttachParam(ACommand, "ActionId", ActionId, DbType.String);
                Utilities.AttachParam(ACommand, MODULE_PRIMARY_KEY_NAME, ModuleId, DbType.UInt16);

                if(string.IsNullOrEmpty(Narrative) == false)
                    Utilities.AttachParam(ACommand, "Narrative", Narrative, DbType.String);
                
                if(Request != null)
                    Utilities.AttachParam(ACommand, "RemoteIP", Request.UserHostAddress, DbType.String);

                if(Request != null)
                    Utilities.AttachParam(ACommand, "UserAgent", Request.UserAgent, DbType.String);
            }
        }

        /// <summary>
        /// Performs the operations needed to pack the parameters for the affected items.
        /// </summary>
        /// <param name="ACommand">The command that is to be used to perform the dynamic item packing.</param>
        private void AssembleAffectedItemParams(IDbCommand ACommand)
        {
            if (ACommand != null && AffectedItems != null && AffectedItems.Count > 0)
            {
                foreach (AffectedItem AnItem in AffectedItems)
                {
                    Utilities.AttachParam(ACommand, AnItem.FieldName, AnItem.Value, AnItem.Type);
                }
            }
        }

        /// <summary>
        /// Performs the operations needed to pack the params for the undo operation.
        /// </summary>
        /// <param name="ACommand">The command that is to be used to perform the undo operation.</param>
        private void AssembleUndoParams(IDbCommand ACommand)
        {
            if (ACommand != null &&
                string.IsNullOrEmpty(UndoNarrative) == false && UndoInstructions != null && UndoInstructions.Count > 0)
            {
                Utilities.AttachParam(ACommand, "UndoTitle", UndoNarrative, DbType.String);
                // The instructions are joined with ";" into one string, so a ';' of an instruction's
                // own must stand inside a quoted value, where the undo split leaves it.
                Utilities.AttachParam(ACommand, "UndoInstructions", String.Join(";", UndoInstructions.ToArray()), DbType.String);
            }
        }

        /// <summary>
        /// Performs the operations neede to append an affected item to the action journal.
        /// This method is called over and over to customize what the method needs to perform
        /// its desired operation.
        /// </summary>
        /// <param name="FieldName">The name of the field to be appended to the action journal.</param>
        /// <param name="Value">The value that is to be appended with the field name.</param>
        /// <param name="Type">The SQL type which refers to what kind of pacing is going to occur.</param>
        public void AppendAffectedItem(string FieldName, object Value, DbType Type)
        {
            if (string.IsNullOrEmpty(FieldName) == false)
            {

                AffectedItem AnItem = new AffectedItem();

                // Names are converted to parameter case, for example "affected_user_id" becomes
                // "AffectedUserId".
                AnItem.FieldName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(FieldName.Replace("_", " ")).Replace(" ", string.Empty);
                AnItem.Value = Value;
                AnItem.Type = Type;

                AffectedItems.Add(AnItem);

                // An item named ModuleId also sets the module, so no namespace lookup is needed;
                // Value must not be null here.
                if (AnItem.FieldName == MODULE_PRIMARY_KEY_NAME)
                    UInt16.TryParse(Value.ToString(), out ModuleId);
            }
        }

        /// <summary>
        /// Performs the operation needed to determine whether a seperate declaration has already
        /// been made by the user of this class.
        /// </summary>
        /// <param name="FieldName">The name of the parameter.</param>
        /// <returns><c>true</c> if the item exists, otherwise <c>false</c>.</returns>
        private bool AffectedItemExists(string FieldName)
        {
            if (string.IsNullOrEmpty(FieldName))
                return false;

            foreach (AffectedItem AnItem in AffectedItems)
            {
                if (AnItem.FieldName.Equals(FieldName))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Performs the operations needed to indicate that this action should be undoable.
        /// </summary>
        /// <param name="Narrative">A narrative describing the undo nature.</param>
        /// <param name="Instructions">The sequence of instructions required to resume the undo instruction.</param>
        public void AssignUndoable(string Narrative, List<string> Instructions)
        {
            UndoNarrative = Narrative;
            // The list is kept by reference and cleared by Reset after posting, so the caller's
            // list is emptied as well.
            UndoInstructions = Instructions;
        }

        /// <summary>
        /// Performs the operations needed to reset the state of the action journal after a 
        /// vliad session has been posted.
        /// </summary>
        public void Reset() {
            if (AffectedItems != null) { AffectedItems.Clear(); }
            UndoNarrative = string.Empty;
            if (UndoInstructions != null){ UndoInstructions.Clear(); }
            ActionId = string.Empty;
            ModuleId = 0;
        }
    }
}
