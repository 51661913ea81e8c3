#region Namespaces
using System;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using Zalneza.Common.Persistence;
using Zalneza.Common.Utils;
#endregion

namespace Zalneza.Common.WebAppFramework {
    /// <summary>
    /// A simple preference handler which is able to read/assign/discard application namespace-based key-value pair preferences.
    /// Layered over an IDbConnection, the CacheProvider persistence abstraction and the Session store.
    /// If database persistence is disabled, then the handler falls back to in-memory XML document - based persistence.
    /// </summary>
    public class DefaultPreferenceHandler : IPreferenceHandler, IDisposable {
        #region Constants
        /// <summary>
        /// Cache name prefix to use for the cache user preferences.
        /// </summary>
        private const String CACHE_PREF_PREFIX = "";

        /// <summary>
        /// Cache name suffix to use for the cache user preferences.
        /// </summary>
        private const String CACHE_PREF_SUFFIX = ".preferences";
        #endregion

        #region Class Properties
        /// <summary>
        /// Zero stands for no user in session; with zero no database load is attempted and the
        /// cache name becomes "0.preferences".
        /// </summary>
        private UInt64 UserId = 0;
        private String CacheName = null;

        /// <summary>
        /// May be null; then Assign and Discard change only the in-memory document and Reset always
        /// fails.
        /// </summary>
        private IDbConnection ADataView = null;
        private ICacheProvider ACacheProvider = null;

        private XmlDocument XmlPreferencesDoc = null;
        protected HttpSessionState Session = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new instance of DefaultPreferenceHandler.
        /// </summary>
        /// <param name="AnIDbConnection">The IDbConnection in use for the current Request.</param>
        public DefaultPreferenceHandler(IDbConnection AnIDbConnection) {
            ADataView = AnIDbConnection;
            Initialize();
        }
        #endregion

        #region Destructors
        /// <summary>
        /// Writes out the XML preference document to cache on disposal.
        /// </summary>
        public void Dispose() {
            // write-out the preference document to cache
            if (ACacheProvider != null && XmlPreferencesDoc != null) {
                // The document is written back to cache only here, so changes made by Assign,
                // Discard or Reset reach the cache only if the handler is disposed.
                ACacheProvider.Write(CacheName, XmlPreferencesDoc.InnerXml);
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Class initializer. Captures reference to related http objects. Captures the requested user ID from the current session.
        /// Acquires the XML Preference document from memory or from database and rebuilds the document in memory.
        /// </summary>
        private void Initialize() {
            try {
                Session = HttpContext.Current.ApplicationInstance.Session;
            }
            catch (HttpException) {
                throw new HttpException("Problem initializing the DefaultPreferenceHandler class. " +
                    "Unable to access the http session object from the current http context.");
            }
            // Parse throws if the session value is not a non-negative integer, so construction
            // fails rather than falling back to zero.
            UserId = Session[ConfigurationManager.AppSettings["session.userid.store"]] != null ? UInt64.Parse(Session[ConfigurationManager.AppSettings["session.userid.store"]].ToString()) : 0;
            // Arguments are placed prefix, user id, suffix; e.g. user 42 gives "42.preferences".
            CacheName = String.Format("{1}{0}{2}", UserId, CACHE_PREF_PREFIX, CACHE_PREF_SUFFIX);

            ACacheProvider = CacheProviderFactory.DefaultInstance().AcquireCacheProvider();

            AcquireUserPreferences();
        }

        /// <summary>
        /// Attempts to acquire user preferences from the cache and if unavailable,
        /// queries a database to build the user preferences from a stored procedure call and a Xml document.
        /// </summary>
        private void AcquireUserPreferences() {
            // The cached copy is used only while it is younger than the extra long period;
            // otherwise the database is queried.
            if (ACacheProvider != null && !ACacheProvider.HasExpired(CacheName, CachePeriods.EXTRA_LONG_CACHE_PERIOD)) {
                XmlPreferencesDoc = new XmlDocument();

                // try and read the cache preferences, if unable to LOAD the XML from the cache, 
                //query the database and then hopefully build the XML
                try {
                    // Read is assumed to return the XML string stored by Dispose; a null result or
                    // bad XML goes to the catch and reloads from the database.
                    XmlPreferencesDoc.LoadXml(ACacheProvider.Read(CacheName).ToString());
                }
                catch (Exception) {
                    QueryUserPreferences();
                }

                // second defence. No cache and unable to query DB because of error (meaning, reset),
                // build from DB once more
                if (!XmlPreferencesDoc.SelectSingleNode("/preferences").HasChildNodes) {
                    QueryUserPreferences();
                }
            }
            else {
                QueryUserPreferences();
            }
        }

        /// <summary>
        /// Attempts query a database to build the user preferences from a stored procedure call and a Xml document.
        /// </summary>
        private void QueryUserPreferences() {
            //clear-out old cached preferences
            if (ACacheProvider != null) {
                // Discarding first means a failed query leaves no stale copy in the cache and
                // Dispose later stores the fresh, possibly empty, document.
                ACacheProvider.Discard(CacheName);
            }

            // The document is rebuilt before the guard, so even without a connection or user the
            // handler holds an empty "preferences" root.
            InitializeDocument();
            if (ADataView != null && UserId > 0 && XmlPreferencesDoc != null) {
                String TempNameSpace = String.Empty;
                XmlNode TempNamespaceNode = null;

                XmlNode TempRootNode = XmlPreferencesDoc.SelectSingleNode("/preferences");

                IDbCommand DbCommand = ADataView.CreateCommand();
                DbCommand.CommandType = CommandType.StoredProcedure;
                DbCommand.CommandText = "SP_Acquire_User_Preferences";
                Utilities.AttachParam(DbCommand, "user_id", UserId, DbType.UInt64);

                IDataReader DataReader = null;
                try {
                    DataReader = DbCommand.ExecuteReader();
                    while (DataReader.Read()) {
                        // Rows are grouped by comparing with the previous row's namespace only, so
                        // they must arrive ordered by namespace; an out-of-order namespace
                        // produces a second element with the same id.
                        if (DataReader["namespace"].ToString() != TempNameSpace) {
                            TempNameSpace = DataReader["namespace"].ToString();
                            TempNamespaceNode = AppendNamespace(ref TempRootNode, TempNameSpace);
                        }
                        // AppendNamespace returns null for an empty namespace, so rows with a
                        // blank namespace are dropped.
                        if (TempNamespaceNode != null) {
                            // A missing or unreadable update time is kept as DateTime.MinValue.
                            DateTime LastUpdate;
                            DateTime.TryParse(DataReader["updated"].ToString(), out LastUpdate);
                            AppendPreference(ref TempNamespaceNode,
                                DataReader["key"].ToString(), DataReader["value"], LastUpdate);
                        }
                    }
                }
                catch (Exception) {
                    // A failed load keeps none of its rows, so no partial document is cached.
                    InitializeDocument();
                }
                finally {
                    if (DataReader != null) {
                        DataReader.Close();
                        DataReader.Dispose();
                    }
                    if (DbCommand != null) {
                        DbCommand.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Initializes the Xml Preference Document object.
        /// </summary>
        private void InitializeDocument() {
            XmlPreferencesDoc = new XmlDocument();
            XmlPreferencesDoc.AppendChild(XmlPreferencesDoc.CreateElement("preferences"));
        }

        /// <summary>
        /// Appends a new namespace XmlElement to the Document.
        /// </summary>
        /// <param name="ParentNode">The root preferences node.</param>
        /// <param name="Namespace">The namespace identifier.</param>
        /// <returns>The appended namespace node, or null if nothing was appended.</returns>
        private XmlNode AppendNamespace(ref XmlNode ParentNode, String Namespace) {
            // Adds a namespace element with an "id" attribute; no check for an existing element
            // with the same id is made here.
            if (XmlPreferencesDoc != null && ParentNode != null && !String.IsNullOrEmpty(Namespace)) {
                XmlNode TempNamespaceNode = XmlPreferencesDoc.CreateElement("namespace");
                XmlAttribute TempIdAttribute = XmlPreferencesDoc.CreateAttribute("id");

                TempNamespaceNode.Attributes.Append(TempIdAttribute);
                TempIdAttribute.AppendChild(XmlPreferencesDoc.CreateTextNode(Namespace));

                return ParentNode.AppendChild(TempNamespaceNode);
            }
            return null;
        }

        /// <summary>
        /// Appends a new preference XmlElement to an existing Namespace Element.
        /// </summary>
        /// <param name="ParentNode">The namespace node.</param>
        /// <param name="Key">The preference key.</param>
        /// <param name="Value">The preference value.</param>
        /// <param name="LastUpdate">The time of the last update.</param>
        /// <returns>The appended preference node, or null if nothing was appended.</returns>
        private XmlNode AppendPreference(ref XmlNode ParentNode, String Key, Object Value, DateTime LastUpdate) {
            // Values are stored as their ToString text, so types are lost; the update time uses
            // the current culture's date format.
            if (XmlPreferencesDoc != null && ParentNode != null && !String.IsNullOrEmpty(Key) && Value != null) {
                XmlNode TempPreferenceNode = XmlPreferencesDoc.CreateElement("preference");
                XmlAttribute TempKeyAttribute = XmlPreferencesDoc.CreateAttribute("key");
                XmlAttribute TempUpdateAttribute = XmlPreferencesDoc.CreateAttribute("updated");

                TempPreferenceNode.Attributes.Append(TempKeyAttribute);
                TempPreferenceNode.Attributes.Append(TempUpdateAttribute);

                TempKeyAttribute.AppendChild(XmlPreferencesDoc.CreateTextNode(Key));
                TempUpdateAttribute.AppendChild(XmlPreferencesDoc.CreateTextNode(LastUpdate.ToString()));

                TempPreferenceNode.AppendChild(XmlPreferencesDoc.CreateTextNode(Value.ToString()));

                return ParentNode.AppendChild(TempPreferenceNode);
            }
            return null;
        }

        /// <summary>
        /// Quotes a value as an XPath string literal; a value holding an apostrophe is joined with concat().
        /// </summary>
        private static String XPathLiteral(String Value) {
            return Value.IndexOf('\'') < 0 ? "'" + Value + "'" : "concat('" + Value.Replace("'", "', \"'\", '") + "')";
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Assigns a namespace-based key-value pair preference for the authenticated user. Assignment can be either an update or
        /// an add operation. If a Database adapter has been provided then calls a back-end stored procedure (SP_Assign_User_Preference) with  
        /// the UserIdentification, Namespace, Key and Value parameters. If no database adapter is available. Then assigns the key-value pair to 
        /// a preference Document in memory.
        /// </summary>
        /// <param name="Namespace">Logical groupings of preferences, typically by the type of preference.</param>
        /// <param name="Key">Uniquely identifies a namespace-based preference. If the same Key is specified for the same Namespace 
        /// then the Value will<strong> replace</strong> the existing Value.</param>
        /// <param name="Value">The preference value.</param>
        /// <returns><em>True</em> if the Preference assignment was successfully. <em>False</em> otherwise.</returns>
        public Boolean Assign(String Namespace, String Key, Object Value) {
            Boolean Success = false;
            if (!String.IsNullOrEmpty(Namespace) && !String.IsNullOrEmpty(Key) && Value != null) {
                Success = true;
                // Keys are lower-cased and namespaces upper-cased on every entry point, so lookups
                // are case-insensitive only if stored data follows the same casing.
                Key = Key.Trim().ToLower();
                Namespace = Namespace.Trim().ToUpper();

                // Without a connection, Success stays true and only the in-memory document
                // changes.
                if (ADataView != null) {
                    IDbCommand DbCommand = ADataView.CreateCommand();
                    DbCommand.CommandType = CommandType.StoredProcedure;
                    DbCommand.CommandText = "SP_Assign_User_Preference";

                    Utilities.AttachParam(DbCommand, "UserId", UserId, DbType.UInt64);
                    Utilities.AttachParam(DbCommand, "Namespace", Namespace, DbType.String);
                    Utilities.AttachParam(DbCommand, "Key", Key, DbType.String);
                    Utilities.AttachParam(DbCommand, "Value", Value, DbType.Object);

                    try {
                        DbCommand.ExecuteNonQuery();
                    }
                    catch (Exception) {
                        Success = false;
                    }
                    finally {
                        if (DbCommand != null) {
                            DbCommand.Dispose();
                        }
                    }
                }

                // The in-memory copy is updated only after the database call succeeded, keeping
                // both stores in step.
                if (Success && XmlPreferencesDoc != null) {
                    XmlNode TempRootNode = XmlPreferencesDoc.SelectSingleNode("/preferences");
                    // Namespace and key are quoted by XPathLiteral, so an apostrophe in them is kept.
                    XmlNode TempNamespaceNode = TempRootNode != null ? TempRootNode.SelectSingleNode(String.Format("namespace[@id = {0}]", XPathLiteral(Namespace))) : null;

                    if (TempNamespaceNode == null) {
                        TempNamespaceNode = AppendNamespace(ref TempRootNode, Namespace);
                    }

                    // The old node is removed and a new one appended, which moves a replaced
                    // preference to the end of its namespace.
                    XmlNode TempPreferenceNode = TempNamespaceNode.SelectSingleNode(String.Format("preference[@key = {0}]", XPathLiteral(Key)));
                    if (TempPreferenceNode != null) {
                        TempNamespaceNode.RemoveChild(TempPreferenceNode);
                    }

                    AppendPreference(ref TempNamespaceNode, Key, Value, DateTime.Now);
                }
                else {
                    Success = false;
                }
            }

            return Success;
        }

        /// <summary>
        /// Acquires the preference given the Namespace and Key.
        /// </summary>
        /// <param name="Namespace">Logical groupings of preferences, typically by the type of preference.</param>
        /// <param name="Key">Uniquely identifies a namespace-based preference.</param>
        /// <returns>The preference node if one was found, null otherwise.</returns>
        public Object Acquire(String Namespace, String Key) {
            if (!String.IsNullOrEmpty(Namespace) && !String.IsNullOrEmpty(Key)) {
                Key = Key.Trim().ToLower();
                Namespace = Namespace.Trim().ToUpper();
                if (XmlPreferencesDoc != null) {
                    // Returns the XmlNode, not its text; callers read InnerText for the value and
                    // the "updated" attribute for the time.
                    return XmlPreferencesDoc.SelectSingleNode(String.Format("/preferences/namespace[@id = {0}]/preference[@key = {1}]", XPathLiteral(Namespace), XPathLiteral(Key)));
                }
            }
            return null;
        }

        /// <summary>
        /// Discards a preference and its value.
        /// </summary>
        /// <param name="Namespace">Logical groupings of preferences, typically by the type of preference.</param>
        /// <param name="Key">Uniquely identifies a namespace-based preference.</param>
        /// <returns><em>True</em> if the Preference discard was succesful, <em>False</em> otherwise.</returns>
        public Boolean Discard(String Namespace, String Key) {
            // Returns false when the preference was not present in memory, even if the database
            // call succeeded.
            Boolean Success = false;
            if (!String.IsNullOrEmpty(Namespace) && !String.IsNullOrEmpty(Key)) {
                Success = true;
                Key = Key.Trim().ToLower();
                Namespace = Namespace.Trim().ToUpper();

                if (ADataView != null) {
                    IDbCommand DbCommand = ADataView.CreateCommand();
                    DbCommand.CommandType = CommandType.StoredProcedure;
                    DbCommand.CommandText = "SP_Discard_User_Preference";

                    Utilities.AttachParam(DbCommand, "UserId", UserId, DbType.UInt64);
                    Utilities.AttachParam(DbCommand, "Namespace", Namespace, DbType.String);
                    Utilities.AttachParam(DbCommand, "Key", Key, DbType.String);

                    try {
                        DbCommand.ExecuteNonQuery();
                    }
                    catch (Exception) {
                        Success = false;
                    }
                    finally {
                        if (DbCommand != null) {
                            DbCommand.Dispose();
                        }
                    }
                }

                if (Success && XmlPreferencesDoc != null) {
                    XmlNode TempNamespaceNode = XmlPreferencesDoc.SelectSingleNode(String.Format("/preferences/namespace[@id = {0}]", XPathLiteral(Namespace)));

                    if (TempNamespaceNode != null) {
                        XmlNode TempPreferenceNode = TempNamespaceNode.SelectSingleNode(String.Format("preference[@key = {0}]", XPathLiteral(Key)));
                        if (TempPreferenceNode != null) {
                            TempNamespaceNode.RemoveChild(TempPreferenceNode);
                        }
                        else {
                            Success = false;
                        }
                    }
                    else {
                        Success = false;
                    }
                }
                else {
                    Success = false;
                }
            }

            return Success;
        }

        /// <summary>
        /// Resets all of an authenticated user's preferences.
        /// </summary>
        /// <returns><em>True</em> if reset successfully, <em>False</em> otherwise.</returns>
        public Boolean Reset() {
            return Reset(null);
        }

         /// <summary>
        /// Resets specific authenticated user's namespace-based preferences.
        /// </summary>
        /// <param name="Namespace">The Namespace who's preferences need to be rest. If null or emptry then all of an authenticated user's
        /// preferences are reset..</param>
        /// <returns><em>True</em> if reset successfully, <em>False</em> otherwise.</returns>
        public Boolean Reset(String Namespace) {
            Boolean Success = true;

            // Null is passed to the stored procedure to mean all namespaces for the user.
            Namespace = !String.IsNullOrEmpty(Namespace) ? Namespace.Trim().ToUpper() : null;

            if (ADataView != null) {
                IDbCommand DbCommand = ADataView.CreateCommand();
                DbCommand.CommandType = CommandType.StoredProcedure;
                DbCommand.CommandText = "SP_Reset_User_Preferences";

                Utilities.AttachParam(DbCommand, "UserId", UserId, DbType.UInt64);
                Utilities.AttachParam(DbCommand, "Namespace", Namespace, DbType.String);

                try {
                    DbCommand.ExecuteNonQuery();
                }
                catch (Exception) {
                    Success = false;
                }
                finally {
                    if (DbCommand != null) {
                        DbCommand.Dispose();
                    }
                }
            }
            else {
                // Reset needs a database connection; without one nothing in memory is changed and
                // false is returned.
                Success = false;
            }

            if (Success && XmlPreferencesDoc != null) {
                if (!String.IsNullOrEmpty(Namespace)) {
                    XmlNode TempRootNode = XmlPreferencesDoc.SelectSingleNode("/preferences");
                    XmlNode TempNamespaceNode = TempRootNode != null ? TempRootNode.SelectSingleNode(String.Format("namespace[@id = {0}]", XPathLiteral(Namespace))) : null;

                    if (TempNamespaceNode != null) {
                        TempRootNode.RemoveChild(TempNamespaceNode);
                    }
                }
                else {
                    // cleanup the cache as well
                    if (ACacheProvider != null) {
                        ACacheProvider.Discard(CacheName);
                    }
                    // Resetting everything replaces the document with an empty root; Dispose then
                    // writes that empty document to cache.
                    InitializeDocument();
                }
            }
            else {
                Success = false;
            }
            return Success;
        }
        #endregion
    }
}
