using System;
using System.Web;
using System.Web.SessionState;
using System.Data;
using System.Configuration;
using System.Collections;
using System.Collections.Generic;

using Zalneza.Common.Utils;
using Zalneza.Common.Database;
using Zalneza.Common.Persistence;

namespace Zalneza.Common.WebAppFramework
{
    /// <summary>
    /// This class is used to handle the access process to an application.
    /// </summary>
    public class AccessAdapter : IDisposable
    {
        /// <summary>
        /// AccessName and AccessKey stay null unless the request posts form fields, so Join treats
        /// a bare request as missing credentials.
        /// </summary>
        private string AccessName = null;
        private string AccessKey = null;
        private string AccessError = null;

        /// <summary>
        /// Both ids stay zero until Join succeeds; every journal entry posted before that carries
        /// zero for client and affected user.
        /// </summary>
        private UInt64 ClientId = 0;
        private UInt64 UserId = 0;
        private string Redirect = null;

        private IActionJournal AnActionJournal = null;
        private IDbConnection ADataView = null;

        private HttpRequest Request = null;
        private HttpSessionState Session = null;
        
        /// <summary>
        /// Default constructor for the accessd adapter class.
        /// </summary>
        public AccessAdapter() : base()
        {
            // The constructor already needs a live HttpContext and opens a connection, so each
            // adapter must be disposed to release that connection.
            Initialize();
        }

        /// <summary>
        /// Performs the requested operations needed to discard resources. Any connections
        /// held by the internal view will be closed and released to the connection pool.
        /// </summary>
        public void Dispose()
        {
            CloseDataView();
        }

        /// <summary>
        /// Prepares the adapter by acquiring the request, the session and the data view and by
        /// reading the submitted login name and gate key.
        /// </summary>
        private void Initialize()
        {
            try
            {
                // Taken from the application instance, which throws HttpException when no request
                // or session is available; that case is rethrown with a clearer message.
                Request = HttpContext.Current.ApplicationInstance.Request;
                Session = HttpContext.Current.ApplicationInstance.Session;
            }
            catch (HttpException)
            {
                throw new HttpException("Problem initializing the AccessAdapter class. Unable to access the http request and/or session object from the current http context.");
            }

            OpenDataView();

            // A blank login or key is stored as an empty string, so Join reports both fields as
            // required.
            if (Request.Form != null && Request.Form.HasKeys())
            {
                AccessName = (Request.Form["login"] != null && !string.IsNullOrEmpty(Request.Form["login"])) ? Request.Form["login"] : string.Empty;
                AccessKey = (Request.Form["gatekey"] != null && !string.IsNullOrEmpty(Request.Form["gatekey"])) ? Request.Form["gatekey"] : string.Empty;
            }

            // Error and selection markers left by an earlier attempt are cleared up front, so only
            // this request's outcome reaches the login page.
            Session.Remove("loginerror");
            Session.Remove("loginselect");
            Session["loginname"] = AccessName;

            // Starts as the secure base URL; Join appends the user index page only on success, so
            // a failed attempt returns the bare base URL.
            Redirect = ConfigurationManager.AppSettings["document.url.secure"];
        }

        /// <summary>
        /// Performs the operations needed to open the internal dataview.
        /// </summary>
        private void OpenDataView()
        {
            if (ADataView == null)
                ADataView = DbConnectionFactory.DefaultInstance().AcquireDbConnection();
        }

        /// <summary>
        /// Performs the operations needed to close/discard the internal dataview.
        /// </summary>
        private void CloseDataView()
        {
            if (ADataView != null)
            {
                ADataView.Dispose();
                ADataView = null;
            }
        }

        /// <summary>
        /// Post an entry in the action journal to log the specified action.
        /// </summary>
        /// <param name="ActionId">The action that is to be posted in the journal.</param>
        private void PostEntry(String ActionId)
        {
            PostEntry(ActionId, string.Empty, Severity.Informational);
        }

        /// <summary>
        /// Post an entry in the action journal to log the specified narrative and action.
        /// </summary>
        /// <param name="ActionId">The action that is to be posted in the journal.</param>
        /// <param name="Narrative">The narrative that is to be posted in the journal.</param>
        private void PostEntry(String ActionId, String Narrative)
        {
            PostEntry(ActionId, Narrative, Severity.Informational);
        }

        /// <summary>
        /// Post an entry in the action journal to log the specified narrative and action.
        /// </summary>
        /// <param name="ActionId">The action that is to be posted in the journal.</param>
        /// <param name="Narrative">The narrative that is to be posted in the journal.</param>
        private void PostEntry(String ActionId, String Narrative, Severity EntrySeverity)
        {
            // The journal is created on first use and bound to this adapter's connection, so it
            // must be posted before Dispose closes that connection.
            if (AnActionJournal == null) AnActionJournal = ActionJournalFactory.DefaultInstance().AcquireActionJournal(null, ADataView);
            
            if (AnActionJournal != null) {
                // Affected items are appended again before each post because the journal clears
                // its item list after every PostEntry call.
                AnActionJournal.AppendAffectedItem("client_id", ClientId, DbType.UInt64);
                AnActionJournal.AppendAffectedItem("affected_user_id", UserId, DbType.UInt64);
                
                // A journal failure must never break sign-in or sign-out, so any error from
                // posting is dropped.
                try {
                    AnActionJournal.PostEntry(ActionId, Narrative);
                } catch (Exception) {
                    // Do Nothing
                }
            }
        }
        
        /// <summary>
        /// Attempts to join an access session such that the user can then use the session
        /// to gain access to the resources available through this particular application.
        /// </summary>
        public String Join()
        {
            // The database is queried only when both a login and a key were supplied.
            if (string.IsNullOrEmpty(AccessName) == false && string.IsNullOrEmpty(AccessKey) == false) {
                Hashtable AnAccessData = QueryAccessAttempt();
                
                // An empty table covers both an unknown login and a failed query, since
                // QueryAccessAttempt swallows its own errors.
                if (AnAccessData != null && AnAccessData.Count > 0) {
                    if ((bool) AnAccessData["deleted"] == false && (bool) AnAccessData["client_deleted"] == false) {
                        if ((bool) AnAccessData["deactivated"] == false && (bool) AnAccessData["client_deactivated"] == false) {
                            // The expiry date is checked only when the account can expire; a value
                            // that fails to parse throws out of Join.
                            if ((bool) AnAccessData["does_not_expire"] == true || DateTime.Parse(AnAccessData["expiry_date"].ToString()) > DateTime.Now) {
                                // The stored key is compared with the encoded form of the
                                // submitted key, never with the raw value.
                                if (AnAccessData["gatekey"].ToString() == Utilities.Encode(AccessKey)) {
                                    ClientId = Convert.ToUInt64(AnAccessData["client_id"]);
                                    UserId = Convert.ToUInt64(AnAccessData["user_id"]);
                                    Redirect = string.Format("{0}{1}", Redirect, ConfigurationManager.AppSettings["page.user.index"]);

                                    // The values should only be initialized when the
                                    // session is explicitly required. Having a session
                                    // that does not do anything but die and eat up server 
                                    // resources was a real issue in the old framework.
                                    InitializeSession(ref AnAccessData);
                                    
                                    // Posted after InitializeSession, so the ids are already set
                                    // when the journal entry is written.
                                    PostEntry("USER:LOGIN",
                                        string.Format("{0} {1} of {2} has entered the system.",
                                            AnAccessData["first_name"],
                                            AnAccessData["last_name"],
                                            AnAccessData["client_name"]));
                                    
                                    // Cleared so the account row, including the stored key, does
                                    // not stay in memory after use.
                                    AnAccessData.Clear();
                                } else {
                                    AccessError = "No account found matching the given credentials.";
                                    // Marks the key field for the login page, which only the key
                                    // mismatch case does.
                                    Session["loginselect"] = "gatekey";
                                }
                            } else {
                                AccessError = "No account found matching the given credentials";
                            }
                        } else {
                            AccessError = "No account found matching the given credentials";
                        }
                    } else {
                        AccessError = "No account found matching the given credentials";
                    }
                } else {
                    // Keeps an error already set earlier, otherwise falls back to the generic
                    // message.
                    AccessError = (string.IsNullOrEmpty(AccessError)) ? "No account found matching the given credentials." : AccessError;
                }
            } else {
                AccessError = "Both login and password are required.";
            }

            // Runs on every path; a successful sign-in leaves AccessError null, so nothing is
            // written.
            DispatchAccessError();
            
            return Redirect;
        }

        /// <summary>
        /// Performs the operations needed to retrieve the access class from the database inside of a hashtable 
        /// if such an account exists in the database.
        /// </summary>
        /// <returns>
        /// A hashtable containing the access information if such an account exists. Otherwise, the table will be empty.
        /// </returns>
        private Hashtable QueryAccessAttempt()
        {
            // Returned empty, never null, when there is no connection, no matching row or the
            // query fails.
            Hashtable AnAccessHash = new Hashtable();

            if (ADataView != null)
            {
                IDbCommand ACommand = ADataView.CreateCommand();

                ACommand.CommandType = CommandType.StoredProcedure;
                ACommand.CommandText = "SP_Access_Attempt";
                
                Utilities.AttachParam(ACommand, "AccessName", AccessName, DbType.String);

                IDataReader AReader = null;

                try
                {
                    AReader = ACommand.ExecuteReader();

                    // Only the first row is read; each column name becomes a key, so Join relies
                    // on the procedure returning the columns it reads.
                    if (AReader.Read())
                    {
                        for (int counter = 0; counter < AReader.FieldCount; counter++)
                            AnAccessHash.Add(AReader.GetName(counter), AReader.GetValue(counter));
                    }
                }
                catch (Exception) { /* nothing */ }
                finally
                {
                    if (AReader != null) { AReader.Close(); AReader.Dispose(); }
                    if (ACommand != null) ACommand.Dispose();
                }
            }

            return AnAccessHash;
        }
        
        /// <summary>
        /// Performs the operation needed to initialize a session object such that the session 
        /// can then be used to grant access to various parts of the system.
        /// </summary>
        /// <param name="AccessData">The hashtable containing the access details.</param>
        private void InitializeSession(ref Hashtable AccessData)
        {
            if (Session != null)
            {
                // Every session key name comes from AppSettings, so a missing setting fails here
                // when the session is indexed with a null key.
                Session[ConfigurationManager.AppSettings["session.userid.store"]] = UserId;
                Session[ConfigurationManager.AppSettings["session.clientid.store"]] = ClientId;
                Session[ConfigurationManager.AppSettings["session.username.store"]] = string.Format("{0} {1}", AccessData["first_name"], AccessData["last_name"]);
                Session[ConfigurationManager.AppSettings["session.clientname.store"]] = AccessData["client_name"];
                // The admin flag is kept as "True" or "False" text, not as a bool.
                Session[ConfigurationManager.AppSettings["session.admin.store"]] = ((bool)AccessData["admin"]).ToString();
                Session[ConfigurationManager.AppSettings["session.auth.store"]] = bool.TrueString;
                Session[ConfigurationManager.AppSettings["session.remoteip.store"]] = Request.UserHostAddress;
                Session[ConfigurationManager.AppSettings["session.language.store"]] = "EN";
            
                // The login page markers are removed once the user is signed in.
                Session.Remove("loginname");
                Session.Remove("loginerror");
                Session.Remove("loginselect");
            }
        }

        /// <summary>
        /// Performs the operations needed to leave a session and log
        /// the act in the journal.
        /// </summary>
        public String Leave()
        {
            // Need to get the user id because after the session is destroyed we further
            // queries because the AffectID item stuff would not take since the session is killed.
            if (Session != null)
            {
                // The user id must be read before the session is destroyed; if it does not parse,
                // UserId becomes zero and the journal skips the entry.
                UInt64.TryParse(Convert.ToString(Session[ConfigurationManager.AppSettings["session.userid.store"]]), out UserId);
                PostEntry("USER:LOGOUT", string.Format("{0} has left the system.", Session[ConfigurationManager.AppSettings["session.username.store"]]));
            }

            // Caches are discarded before the session is destroyed because the cache keys use the
            // session id as their pattern.
            DiscardSessionCaches();
            DestroySession();
            DispatchAccessError();

            return Redirect;
        }

        /// <summary>
        /// Performs the operations needed to discard any session caches that may exist in the
        /// cache provider.
        /// </summary>
        private void DiscardSessionCaches()
        {
            ICacheProvider ACacheProvider = CacheProviderFactory.DefaultInstance().AcquireCacheProvider(null);

            if (Session != null && ACacheProvider != null)
            {
                // Wildcards on both sides remove every cache entry whose key contains this session
                // id.
                ACacheProvider.Discard(string.Format("*{0}*", Session.SessionID));
            }

            ACacheProvider = null;
        }

        /// <summary>
        /// Performs the operations needed to destroy the session object.
        /// </summary>
        private void DestroySession()
        {
            if (Session != null)
            {
                // Entries are removed right away, because Abandon only ends the session once the
                // request completes.
                Session.RemoveAll();

                Session.Clear();
                Session.Abandon();
            }
        }

        /// <summary>
        /// Performs the operations to dispatch an access error. 
        /// </summary>
        private void DispatchAccessError()
        {
            if (string.IsNullOrEmpty(AccessError) == false && Session != null)
                Session["loginerror"] = AccessError;
        }
    }
}
