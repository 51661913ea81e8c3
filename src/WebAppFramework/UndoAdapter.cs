/*
 * Reverses one recorded user action. The constructor reads the user id from the session and the
 * decoded action id from the request, opens a connection and gets an action journal. Undo then
 * loads the stored title and SQL text, runs every statement in a single transaction, marks the
 * action undone and journals the title. Call Dispose afterwards to close the connection.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;

using Zalneza.Common.Database;
using Zalneza.Common.Utils;

namespace Zalneza.Common.WebAppFramework
{
    public class UndoAdapter : IDisposable
    {
        private ulong UserId;
        private ulong UserActionId;

        private string[] Instructions;
        private string Narrative;

        private IActionJournal AnActionJournal;
        private IDbConnection ADataView;
        private HttpRequest Request;
        private HttpSessionState Session;

        public UndoAdapter()
        {
            Initialize();
        }

        public void Dispose()
        {
            this.CloseDataView();
        }

        private void Initialize()
        {
            try
            {
                // Any HttpException while reaching the request or session is rethrown as a new
                // HttpException with a fixed message.
                this.Request = HttpContext.Current.ApplicationInstance.Request;
                this.Session = HttpContext.Current.ApplicationInstance.Session;
            }
            catch (HttpException)
            {
                throw new HttpException("Problem initializing the AccessAdapter class. Unable to access the http request and/or session object from the current http context.");
            }

            // A missing session value gives zero, but a stored value must be boxed as ulong,
            // because an unboxing cast to another type throws.
            UserId = Session[System.Configuration.ConfigurationManager.AppSettings["session.userid.store"]] != null ? ((ulong)Session[System.Configuration.ConfigurationManager.AppSettings["session.userid.store"]]) : default(ulong);
            // The id is decoded before parsing, so a value that does not decode to digits makes
            // ulong.Parse throw from the constructor.
            UserActionId = Request[System.Configuration.ConfigurationManager.AppSettings["request.params.identity"]] != null ? ulong.Parse(Utilities.Decode(Request[System.Configuration.ConfigurationManager.AppSettings["request.params.identity"]])) : default(ulong);

            OpenDataView();

            AnActionJournal = ActionJournalFactory.DefaultInstance().AcquireActionJournal(null, this.ADataView);
        }

        private void OpenDataView()
        {
            if (ADataView == null)
            {
                ADataView = Zalneza.Common.Database.DbConnectionFactory.DefaultInstance().AcquireDbConnection();
            }
        }

        private void CloseDataView()
        {
            if (ADataView != null)
            {
                ADataView.Dispose();
                this.ADataView = null;
            }
        }

        private void PostEntry()
        {
            PostEntry("USER:ACTION_UNDONE", this.Narrative);
        }

        private void PostEntry(string ActionId, string Narrative)
        {
            PostEntry("USER:ACTION_UNDONE", this.Narrative, WebAppFramework.Severity.Informational);
        }

        /// <summary>
        /// Nothing is posted when there is no journal or the narrative is empty, and journal
        /// failures are swallowed so they never change the undo result.
        /// </summary>
        private void PostEntry(string ActionId, string Narrative, WebAppFramework.Severity EntrySeverity)
        {
            if (this.AnActionJournal != null && !String.IsNullOrEmpty(Narrative))
            {
                try
                {
                    this.AnActionJournal.PostEntry(ActionId, Narrative, EntrySeverity);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The &amp;&amp; means the action is marked undone only if every statement ran; a failed
        /// undo leaves the action undoable and posts nothing.
        /// </summary>
        public bool Undo()
        {
            QueryUndoActions();
            bool Successful =  AttemptUndo() && MarkActionUndone();
            if (Successful)
            {
                PostEntry();
            }
            return Successful;
        }

        /// <summary>
        /// Runs only when both ids are above zero. Errors are swallowed, leaving Instructions null,
        /// which makes AttemptUndo return false.
        /// </summary>
        private void QueryUndoActions()
        {
            if (ADataView != null)
            {
                if (UserActionId > 0 && UserId > 0)
                {
                    IDbCommand AdbCommand = ADataView.CreateCommand();
                    AdbCommand.CommandType = CommandType.StoredProcedure;
                    AdbCommand.CommandText = "SP_Acquire_Undo_Action";

                    Utilities.AttachParam(AdbCommand, "UserActionId", UserActionId, DbType.UInt64);
                    Utilities.AttachParam(AdbCommand, "UserId", UserId, DbType.UInt64);

                    IDataReader AReader = null;
                    try
                    {
                        AReader = AdbCommand.ExecuteReader();
                        if (AReader.Read())
                        {
                            Narrative = AReader["undo_title"].ToString();
                            // Only a ';' outside quotes parts two instructions; one inside a quoted value is kept.
                            Instructions = Regex.Split(AReader["undo_actions"].ToString(), ";(?=(?:[^']*'[^']*')*[^']*$)");
                        }
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        if (AReader != null)
                        {
                            AReader.Close();
                            AReader.Dispose();
                        }

                        if (AdbCommand != null)
                        {
                            AdbCommand.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when there is nothing to run. Otherwise statements run in order, and the
        /// first failure stops the loop and rolls back everything run so far.
        /// </summary>
        private bool AttemptUndo()
        {
            bool DBTransactionSuccessful = false;
            if (Instructions != null && Instructions.Length > 0)
            {
                DBTransactionSuccessful = true;
                IDbCommand AdbCommand = ADataView.CreateCommand();
                AdbCommand.CommandType = CommandType.Text;
                AdbCommand.Transaction = ADataView.BeginTransaction();
                foreach (string Instruction in Instructions)
                {
                    AdbCommand.CommandText = Instruction;
                    try
                    {
                        AdbCommand.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        DBTransactionSuccessful = false;
                        break;
                    }
                }

                if (DBTransactionSuccessful)
                {
                    AdbCommand.Transaction.Commit();
                }
                else
                {
                    AdbCommand.Transaction.Rollback();
                }
                AdbCommand.Dispose();
            }

            return DBTransactionSuccessful;
        }

        /// <summary>
        /// Returns true only when the procedure ran without error; zero ids or any exception give
        /// false.
        /// </summary>
        private bool MarkActionUndone()
        {
            if (ADataView != null)
            {
                if (UserActionId > 0 && UserId > 0)
                {
                    IDbCommand AdbCommand = ADataView.CreateCommand();
                    AdbCommand.CommandType = CommandType.StoredProcedure;
                    AdbCommand.CommandText = "SP_Mark_Action_Undone";

                    Utilities.AttachParam(AdbCommand, "UserActionId", UserActionId, DbType.UInt64);
                    Utilities.AttachParam(AdbCommand, "UserId", UserId, DbType.UInt64);

                    try
                    {
                        AdbCommand.ExecuteNonQuery();
                        return true;
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        if (AdbCommand != null)
                        {
                            AdbCommand.Dispose();
                        }
                    }
                }
            }
            return false;
        }

    }
}
