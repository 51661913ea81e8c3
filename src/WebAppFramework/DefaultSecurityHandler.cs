/*
 * Builds an XML permissions document for the user whose id is stored in the session, then answers
 * authorization checks and renders the document through a caller-supplied transformer.
 * Construction does all the work: it captures the HTTP context objects, reads parameter names and
 * the user id from configuration and session, then loads modules and options from cache or a
 * stored procedure. After that it always queries and attaches recent items and undoable items.
 * XmlPermissionsDoc is the shared state every method reads or mutates, so options must be loaded
 * before recents and undoables, which attach to module nodes already present.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Caching;
using System.Xml.XPath;
using System.Text;

namespace Zalneza.Common.WebAppFramework
{
    /// <summary>
    /// This class encapsulates the application security.
    /// </summary>
    public class DefaultSecurityHandler : ISecurityHandler, IRenderable
    {
        #region Private/Protected Constants

        /// <summary>
        /// Prefix and suffix wrap the user id to form a per-user cache key, e.g. user 42 gives
        /// "options-42.xml.cache"; an unknown user gives "options-0.xml.cache".
        /// </summary>
        private const string CACHE_USER_OPTIONS_PREFIX = "options-";
        private const string CACHE_USER_OPTIONS_SUFFIX = ".xml.cache";

        #endregion
        #region Private/Protected Members

        /// <summary>
        /// Stays 0 when the session holds no id or it does not parse; every database step requires
        /// a value above 0, so 0 yields a bare document.
        /// </summary>
        private ulong UserId;
        private string CacheName; 
        /// <summary>
        /// Connection supplied by the caller; this class only creates commands on it and never
        /// opens or closes it.
        /// </summary>
        private IDbConnection ADataView;
        private Common.Persistence.ICacheProvider ACacheProvider;
        /// <summary>
        /// Shared result: a "permissions" root holding "module" elements, each with title,
        /// description, options and recents children.
        /// </summary>
        private System.Xml.XmlDocument XmlPermissionsDoc;
        /// <summary>
        /// Captured from the current HttpContext during Initialize.
        /// </summary>
        private HttpRequest Request;
        private HttpResponse Response;
        private System.Web.SessionState.HttpSessionState Session;

        /// <summary>
        /// Query-string parameter names used when building recent-item URLs; a missing setting
        /// leaves null, which AppendFormat writes as empty text.
        /// </summary>
        private string RequestParamsType = string.Empty;
        private string RequestParamsIdentity = string.Empty;
        private string RequestParamsSecondIdentity = string.Empty;
        private string RequestParamsThirdIdentity = string.Empty;
        private string RequestParamsFourthIdentity = string.Empty;

        #endregion

        #region Public Members
        /// <summary>
        /// Default constructor for this class. Takes a connection that was initialized by
        /// the caller. This constructor will assume that the User Id has already been
        /// verified as authentic and correct.
        /// </summary>
        /// <param name="AnIDbConnection"></param>
        public DefaultSecurityHandler(IDbConnection AnIDbConnection)
        {
            // Initialize runs inside the constructor, so building an instance needs a live HTTP
            // context and may hit the database several times.
            ADataView = AnIDbConnection;
            Initialize();
        }

        #endregion
        #region Initialization

        /// <summary>
        /// Initialize the necessary variables required for this class to be functional.
        /// The permissions are read from cache while a fresh copy is there and queried from
        /// the database otherwise; the recents and undoables are queried each time.
        /// </summary>
        private void Initialize()
        {
            //Attempt to get the HttpRequest and HttpSession objects from the current context.
            try
            {
                // Only HttpException is translated below; the replacement message names this
                // class.
                Request = HttpContext.Current.ApplicationInstance.Request;
                Response = HttpContext.Current.ApplicationInstance.Response;
                Session = HttpContext.Current.ApplicationInstance.Session;
            }
            catch (HttpException)
            {
                throw new HttpException("Problem initializing the DefaultSecurityHandler class. Unable to access the http request and/or session object from the current http context.");
            }

            //Get the request params from the configuration file.
            RequestParamsType = System.Configuration.ConfigurationManager.AppSettings["request.params.type"];
            // These names only shape the URLs written by AppendRecent and do not affect which
            // permissions are loaded.
            RequestParamsIdentity = System.Configuration.ConfigurationManager.AppSettings["request.params.identity"];
            RequestParamsSecondIdentity = System.Configuration.ConfigurationManager.AppSettings["request.params.secondidentity"];
            RequestParamsThirdIdentity = System.Configuration.ConfigurationManager.AppSettings["request.params.thirdidentity"];
            RequestParamsFourthIdentity = System.Configuration.ConfigurationManager.AppSettings["request.params.fourthidentity"];

            //Attempt to retrieve the User Id from the current session.
            if (Session[System.Configuration.ConfigurationManager.AppSettings["session.userid.store"]] != null)
            {
                // TryParse leaves UserId at 0 for text such as "abc" or "-5", which makes this an
                // anonymous handler.
                ulong.TryParse(Session[System.Configuration.ConfigurationManager.AppSettings["session.userid.store"]].ToString(), out UserId);
            }
     
            //Initialize the default variables.
            CacheName = string.Format("{0}{1}{2}", CACHE_USER_OPTIONS_PREFIX, UserId, CACHE_USER_OPTIONS_SUFFIX);
            // The provider may be null; each use checks for null and then falls back to querying
            // the database.
            ACacheProvider = Persistence.CacheProviderFactory.DefaultInstance().AcquireCacheProvider(null);

            //Acquire the user options for this session.
            AcquireUserOptions();

            //Append the recently accessed items for this
            //user to the permissions xml document.
            AppendUserRecents();

            //Append the Undoable items to the permissions
            //xml document.
            AppendUndoables();
        }

        /// <summary>
        /// Acquire the user options from either cache or from the database.
        /// </summary>
        private void AcquireUserOptions()
        {
            // Queries the database when there is no provider, no key or the short cache period has
            // passed; CacheName always carries the prefix, so in practice only the provider and
            // expiry decide.
            if (ACacheProvider == null ||
                string.IsNullOrEmpty(CacheName) ||
                ACacheProvider.HasExpired(CacheName, Persistence.CachePeriods.SHORT_CACHE_PERIOD) == true)
            {
                QueryUserOptions();
            }
            else
            {
                //Attempt to de-serialize the cache item into the
                //permissions xml document.
                XmlPermissionsDoc = null;
                // A fresh document is created so that nothing from an earlier load mixes with the
                // cached XML.
                XmlPermissionsDoc = new System.Xml.XmlDocument();

                System.Xml.XmlNode ARootNode = null;

                // If reading or parsing fails, the document is rebuilt from the database and
                // ARootNode stays null, so the check below is skipped.
                try
                {
                    XmlPermissionsDoc.LoadXml(ACacheProvider.Read(CacheName).ToString());
                    ARootNode = XmlPermissionsDoc.SelectSingleNode("/permissions");
                }
                catch
                {
                    //the cache read operation didn't work or the 
                    //xml document did not load. Re-query the database.
                    QueryUserOptions();
                }

                //check one last time that the root node is valid.
                if (ARootNode != null && ARootNode.HasChildNodes == false)
                {
                    // A cached root with no modules, such as "<permissions/>", is treated as
                    // unusable and queried again.
                    QueryUserOptions();
                }
            }
        }

        /// <summary>
        /// Queries the Permissions and Options associated with the
        /// user that shows up in the current Session. This method will write the
        /// permissions to cache after the document is built.
        /// </summary>
        private void QueryUserOptions()
        {
            // The cached copy is discarded first, so a failed query below leaves no stale entry to
            // be read on the next request.
            if (ACacheProvider != null)
            {
                ACacheProvider.Discard(CacheName);
            }
            // Resets the document to a bare root, dropping anything partly loaded from cache.
            InitializeDocument();

            // Without a connection or a known user the document stays a bare root and nothing is
            // written to cache.
            if (ADataView != null && (UserId > 0 && XmlPermissionsDoc != null))
            {
                // Tracks the module of the previous row. Rows must arrive grouped by module_id:
                // rows for modules 3, 3, 5 give two module elements holding two and one options,
                // while 3, 5, 3 would create module 3 twice.
                ushort CurrentModuleId = 0;
                System.Xml.XmlNode ARootNode = XmlPermissionsDoc.SelectSingleNode("/permissions");
                System.Xml.XmlNode AModuleOptionsNode = null;

                IDbCommand ACommand = AssembleCommand("SP_Acquire_User_Options");
                IDataReader AReader = null;

                try
                {
                    AReader = ACommand.ExecuteReader();
                    while (AReader.Read())
                    {
                        // A new module node is started on the first row or whenever the module_id
                        // text differs from the previous row's.
                        if (CurrentModuleId <= 0 || CurrentModuleId.ToString() != AReader["module_id"].ToString())
                        {
                            // A module_id that fails to parse or is 0 sets CurrentModuleId to 0,
                            // so that row is skipped and the next row starts a fresh comparison.
                            ushort.TryParse(AReader["module_id"].ToString(), out CurrentModuleId);
                            if (CurrentModuleId > 0)
                            {
                                // Later options of the same module go into the "options" child of
                                // the module node that AppendModule returns.
                                AModuleOptionsNode = AppendModule(ARootNode, AReader).SelectSingleNode("options");
                            }
                        }

                        if (CurrentModuleId > 0)
                        {
                            // Every row, including the one that started the module, becomes one
                            // option element.
                            AppendOption(AModuleOptionsNode, AReader);
                        }
                    }

                    if (ACacheProvider != null)
                    {
                        // Written only after all rows are read and before recents and undoables
                        // are added, so the cached copy holds modules and options only.
                        ACacheProvider.Write(CacheName, XmlPermissionsDoc.InnerXml);
                    }
                }
                catch (Exception)
                {
                    //Not much we can do.
                }
                finally 
                {
                    // Command and reader are released whether the query succeeded or its exception
                    // was swallowed.
                    if (ACommand != null)
                    {
                        ACommand.Dispose();
                        ACommand = null;
                    }

                    if (AReader != null)
                    {
                        AReader.Close();
                        AReader.Dispose();
                        AReader = null;
                    }
                }
            }
        }

        /// <summary>
        /// Initializes the Permissions document back to a root node.
        /// </summary>
        private void InitializeDocument()
        {
            XmlPermissionsDoc = null;
            XmlPermissionsDoc = new System.Xml.XmlDocument();
            // The root name must match the "/permissions" paths used by the lookups in this class.
            XmlPermissionsDoc.AppendChild(XmlPermissionsDoc.CreateElement("permissions"));
        }

        /// <summary>
        /// Assembles a command object based upon a Stored Procedure Name.
        /// This method will add the appropriate shared parameters to the command.
        /// </summary>
        /// <param name="StoredProcedureName"></param>
        /// <returns></returns>
        private IDbCommand AssembleCommand(string StoredProcedureName)
        {
            IDbCommand ACommand = null;

            if (ADataView != null)
            {
                // Each call returns a new command, and the caller must dispose of it.
                ACommand = ADataView.CreateCommand();
                ACommand.CommandType = System.Data.CommandType.StoredProcedure;
                ACommand.CommandText = StoredProcedureName;

                // Every stored procedure called here receives the current UserId as a UInt64
                // parameter named "UserId".
                Common.Utils.Utilities.AttachParam(ACommand, "UserId", UserId, DbType.UInt64);
            }

            // Null when no connection was given.
            return ACommand;
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Appends a single 'module' element node to the permissions xml document.
        /// </summary>
        /// <param name="ParentNode"></param>
        /// <param name="AReader"></param>
        /// <returns></returns>
        private System.Xml.XmlNode AppendModule(System.Xml.XmlNode ParentNode, IDataReader AReader)
        {
            // Returns null and leaves the document unchanged when any input is null.
            if (XmlPermissionsDoc != null && ParentNode != null && AReader != null)
            {
                // A module element carries id, namespace, priority and page attributes, plus
                // title, description, options and recents children.
                System.Xml.XmlNode ANode = XmlPermissionsDoc.CreateElement("module");

                System.Xml.XmlAttribute AIdAttribute = XmlPermissionsDoc.CreateAttribute("id");
                System.Xml.XmlAttribute ANamespaceAttribute = XmlPermissionsDoc.CreateAttribute("namespace");
                System.Xml.XmlAttribute APriorityAttribute = XmlPermissionsDoc.CreateAttribute("priority");
                System.Xml.XmlAttribute APageAttribute = XmlPermissionsDoc.CreateAttribute("page");

                ANode.Attributes.Append(AIdAttribute);
                ANode.Attributes.Append(ANamespaceAttribute);
                ANode.Attributes.Append(APriorityAttribute);
                ANode.Attributes.Append(APageAttribute);
                
                // A DBNull column converts to an empty string through ToString, so a null column
                // becomes an empty attribute rather than an error.
                AIdAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["module_id"].ToString()));
                ANamespaceAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["namespace"].ToString()));
                APriorityAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["modulepriority"].ToString()));
                APageAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["modulepage"].ToString()));

                // The recents child stays empty here; AppendUserRecents fills it later, keyed by
                // this module's namespace.
                System.Xml.XmlNode ATitleNode = XmlPermissionsDoc.CreateElement("title");
                System.Xml.XmlNode ADescriptionNode = XmlPermissionsDoc.CreateElement("description");
                System.Xml.XmlNode AOptionsNode = XmlPermissionsDoc.CreateElement("options");
                System.Xml.XmlNode ARecentsNode = XmlPermissionsDoc.CreateElement("recents");

                ANode.AppendChild(ATitleNode);
                ANode.AppendChild(ADescriptionNode);
                ANode.AppendChild(AOptionsNode);
                ANode.AppendChild(ARecentsNode);

                ATitleNode.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["moduletitle"].ToString()));
                ADescriptionNode.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["description"].ToString()));

                // Returns the appended module so the caller can reach its options child.
                return ParentNode.AppendChild(ANode);
            }

            return null;
        }

        /// <summary>
        /// Appends a single 'option' element node to the permissions xml document.
        /// </summary>
        /// <param name="ParentNode"></param>
        /// <param name="AReader"></param>
        /// <returns></returns>
        private System.Xml.XmlNode AppendOption(System.Xml.XmlNode ParentNode, IDataReader AReader)
        {
            // Used both for database options and for undoable items, so both result sets must
            // expose the same column names.
            if (XmlPermissionsDoc != null && ParentNode != null && AReader != null)
            {
                System.Xml.XmlNode ANode = XmlPermissionsDoc.CreateElement("option");

                System.Xml.XmlAttribute AIdAttribute = XmlPermissionsDoc.CreateAttribute("id");
                System.Xml.XmlAttribute ANameAttribute = XmlPermissionsDoc.CreateAttribute("name");
                System.Xml.XmlAttribute ATypeAttribute = XmlPermissionsDoc.CreateAttribute("type");
                // encoded-type holds data_type passed through Utilities.Encode, the same encoding
                // AppendRecent uses for the type value in URLs.
                System.Xml.XmlAttribute AEncodedTypeAttribute = XmlPermissionsDoc.CreateAttribute("encoded-type");
                System.Xml.XmlAttribute ALocatorAttribute = XmlPermissionsDoc.CreateAttribute("locator");
                System.Xml.XmlAttribute AIdentityAttribute = XmlPermissionsDoc.CreateAttribute("identity");
                System.Xml.XmlAttribute APriorityAttribute = XmlPermissionsDoc.CreateAttribute("priority");
                System.Xml.XmlAttribute APageAttribute = XmlPermissionsDoc.CreateAttribute("page");
                System.Xml.XmlAttribute AVisibleAttribute = XmlPermissionsDoc.CreateAttribute("visible");

                ANode.Attributes.Append(AIdAttribute);
                ANode.Attributes.Append(ANameAttribute);
                ANode.Attributes.Append(ATypeAttribute);
                ANode.Attributes.Append(AEncodedTypeAttribute);
                ANode.Attributes.Append(ALocatorAttribute);
                ANode.Attributes.Append(AIdentityAttribute);
                ANode.Attributes.Append(APriorityAttribute);
                ANode.Attributes.Append(APageAttribute);
                ANode.Attributes.Append(AVisibleAttribute);


                AIdAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["option_id"].ToString()));
                ANameAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["name"].ToString()));
                ATypeAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["data_type"].ToString()));
                AEncodedTypeAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(Common.Utils.Utilities.Encode(AReader["data_type"].ToString())));
                ALocatorAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["locator_field"].ToString()));
                // identity is always written empty; no column fills it here.
                AIdentityAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(string.Empty));
                APriorityAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["optionpriority"].ToString()));
                APageAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["page"].ToString()));
                AVisibleAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["visible"].ToString()));


                System.Xml.XmlNode ATitleNode = XmlPermissionsDoc.CreateElement("title");
                System.Xml.XmlNode ADescriptionNode = XmlPermissionsDoc.CreateElement("description");

                ANode.AppendChild(ATitleNode);
                ANode.AppendChild(ADescriptionNode);

                ATitleNode.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["optiontitle"].ToString()));
                ADescriptionNode.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["optiondescription"].ToString()));

                // Returns the appended option element, or null when any input was null.
                return ParentNode.AppendChild(ANode);
            }

            return null;
        }

        /// <summary>
        /// This method will inject the recent items available
        /// to the user into the permissions xml document.
        /// </summary>
        private void AppendUserRecents()
        {
            // Runs for both cached and freshly queried documents, so recents are always current
            // for each request.
            if (ADataView != null && (UserId > 0 && XmlPermissionsDoc != null))
            {
                System.Xml.XmlNodeList ANodeList = null;
                try
                {
                    // SelectNodes returns an empty list when no module exists; the catch only
                    // covers an XPath failure.
                    ANodeList = XmlPermissionsDoc.SelectNodes("/permissions/module");
                }
                catch (Exception)
                {
                    //Empty permissions list, nothing to do.
                }

                if (ANodeList != null)
                {
                    // One command is reused for all modules; only the Namespace parameter changes
                    // between executions.
                    IDbCommand ACommand = AssembleCommand("SP_Acquire_User_Recents");
                    IDataReader AReader = null;
                    IDataParameter ANamespaceParam = null;

                    string ANamespace = string.Empty;
                    System.Xml.XmlNode ARecentsNode = null;

                    foreach (System.Xml.XmlNode ANode in ANodeList)
                    {
                        // Modules without a namespace attribute or without a recents child are
                        // skipped.
                        ANamespace = ANode.Attributes["namespace"] != null ? ANode.Attributes["namespace"].Value : string.Empty;
                        ARecentsNode = ANode.SelectSingleNode("recents");

                        if (!string.IsNullOrEmpty(ANamespace) && ARecentsNode != null)
                        {
                            // Namespace is attached next to UserId, so each execution returns
                            // recents for one module only.
                            ANamespaceParam = Common.Utils.Utilities.AttachParam(ACommand, "Namespace", ANamespace, DbType.String);

                            try
                            {
                                // A failure for one module is swallowed, and the loop continues
                                // with the next module.
                                AReader = ACommand.ExecuteReader();
                                while (AReader.Read())
                                {
                                    AppendRecent(ARecentsNode, AReader);
                                }
                            }
                            catch (Exception)
                            {
                                //do nothing
                            }
                            finally
                            {
                                // The reader is closed before the next ExecuteReader on the same
                                // command and connection.
                                if (AReader != null)
                                {
                                    AReader.Close();
                                    AReader.Dispose();
                                }
                            }

                            // Removing the parameter keeps the next iteration from attaching a
                            // second Namespace parameter.
                            ACommand.Parameters.Remove(ANamespaceParam);
                        }
                    }

                    // Disposed once after all modules have been processed.
                    if (ACommand != null)
                    {
                        ACommand.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Appends a single 'recent' element node to the permissions xml document.
        /// </summary>
        /// <param name="ParentNode"></param>
        /// <param name="AReader"></param>
        /// <returns></returns>
        private System.Xml.XmlNode AppendRecent(System.Xml.XmlNode ParentNode, IDataReader AReader)
        {
            // Returns null and appends nothing when any input is null.
            if (XmlPermissionsDoc != null && ParentNode != null && AReader != null)
            {
                System.Xml.XmlNode ARecentNode = XmlPermissionsDoc.CreateElement("recent");

                System.Xml.XmlAttribute AccessedAttribute = XmlPermissionsDoc.CreateAttribute("accessed");
                System.Xml.XmlAttribute URLAttribute = XmlPermissionsDoc.CreateAttribute("url");

                ARecentNode.Attributes.Append(AccessedAttribute);
                ARecentNode.Attributes.Append(URLAttribute);

                // accessed is copied as the column's text form, with no date formatting.
                AccessedAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["accessed"].ToString()));

                StringBuilder URLBuilder = new StringBuilder();

                // The URL always starts with the page and "?"; the type parameter follows only when
                // data_type is present.
                URLBuilder.AppendFormat("{0}?", AReader["page"]);
                // A column that is null, DBNull or empty adds no pair. Example: page "Edit.aspx",
                // type name "t", identity name "id", data_type "Order", identity "7" gives
                // "Edit.aspx?t=<Encode(Order)>&id=<Encode(7)>". With no data_type the result is
                // "Edit.aspx?&id=<Encode(7)>".
                if (AReader["data_type"] != null && AReader["data_type"] != DBNull.Value && !string.IsNullOrEmpty(AReader["data_type"].ToString())) 
                    URLBuilder.AppendFormat("{0}={1}", RequestParamsType, Common.Utils.Utilities.Encode(AReader["data_type"].ToString()));

                // The identity parameters always start with "&", because the type pair or "?"
                // comes before them.
                if (AReader["identity"] != null && AReader["identity"] != DBNull.Value && !string.IsNullOrEmpty(AReader["identity"].ToString())) 
                    URLBuilder.AppendFormat("&{0}={1}", RequestParamsIdentity, Common.Utils.Utilities.Encode(AReader["identity"].ToString()));

                // The second, third and fourth identities follow in fixed order, each encoded with
                // the same Encode call.
                if (AReader["second_identity"] != null && AReader["second_identity"] != DBNull.Value && !string.IsNullOrEmpty(AReader["second_identity"].ToString()))
                    URLBuilder.AppendFormat("&{0}={1}", RequestParamsSecondIdentity, Common.Utils.Utilities.Encode(AReader["second_identity"].ToString()));

                if (AReader["third_identity"] != null && AReader["third_identity"] != DBNull.Value && !string.IsNullOrEmpty(AReader["third_identity"].ToString()))
                    URLBuilder.AppendFormat("&{0}={1}", RequestParamsThirdIdentity, Common.Utils.Utilities.Encode(AReader["third_identity"].ToString()));

                if (AReader["fourth_identity"] != null && AReader["fourth_identity"] != DBNull.Value && !string.IsNullOrEmpty(AReader["fourth_identity"].ToString()))
                    URLBuilder.AppendFormat("&{0}={1}", RequestParamsFourthIdentity, Common.Utils.Utilities.Encode(AReader["fourth_identity"].ToString()));


                // The whole query string is stored as one attribute value, so XML escaping of "&"
                // is left to the document serializer.
                URLAttribute.AppendChild(XmlPermissionsDoc.CreateTextNode(URLBuilder.ToString()));


                // The narrative column is stored in an element named "title", matching the title
                // child of modules and options.
                System.Xml.XmlNode ANarrativeNode = XmlPermissionsDoc.CreateElement("title");
                ARecentNode.AppendChild(ANarrativeNode);

                ANarrativeNode.AppendChild(XmlPermissionsDoc.CreateTextNode(AReader["narrative"].ToString()));

                // Returns the appended recent element to the caller.
                return ParentNode.AppendChild(ARecentNode);
            }

            return null;
        }

        /// <summary>
        /// This method will append the list of undo-able items to the
        /// special 'UNDO' module.
        /// </summary>
        private void AppendUndoables()
        {
            // Undoables are looked up only for a known user, and only after modules have been
            // loaded.
            if (XmlPermissionsDoc != null && UserId > 0)
            {
                // Undo items are added only when the options include a module whose namespace is
                // exactly 'UNDO'.
                System.Xml.XmlNode AModuleNode = XmlPermissionsDoc.SelectSingleNode("/permissions/module[@namespace = 'UNDO']");
                if (AModuleNode != null)
                {
                    System.Xml.XmlNode AOptionsNode = AModuleNode.SelectSingleNode("options");

                    // Undoables are queried on every construction and are not cached.
                    IDbCommand ACommand = AssembleCommand("SP_Acquire_User_Undoables");
                    IDataReader AReader = null;

                    try
                    {
                        AReader = ACommand.ExecuteReader();
                        while (AReader.Read())
                        {
                            // Undoable rows become ordinary option elements, so IsAuthorized also
                            // reports them as authorized under the 'UNDO' namespace.
                            AppendOption(AOptionsNode, AReader);
                        }
                    }
                    catch (Exception)
                    {
                        //Not much we can do.
                    }
                    finally
                    {
                        // Command and reader are released even when reading fails; the failure
                        // itself is swallowed.
                        if (ACommand != null)
                        {
                            ACommand.Dispose();
                        }

                        if (AReader != null)
                        {
                            AReader.Close();
                            AReader.Dispose();
                        }
                    }
                }
            }
        }

        #endregion

        #region ISecurityHandler Members

        /// <summary>
        /// Expects "Namespace:Name", e.g. "Orders:Edit" matches an option named Edit under the
        /// module with namespace Orders.
        /// </summary>
        public bool IsAuthorized(string RequestedAction)
        {
            if (XmlPermissionsDoc != null && string.IsNullOrEmpty(RequestedAction) == false)
            {
                // Anything other than exactly one colon, such as "Orders" or "a:b:c", yields empty
                // parts and therefore false.
                string[] ActionParams = RequestedAction.Split(':');
                string NamespaceRequested = ActionParams.Length == 2 ? ActionParams[0] : string.Empty;
                string NameRequested = ActionParams.Length == 2 ? ActionParams[1] : string.Empty;

                // The lookup runs even with empty parts; only an existing option element counts as
                // permission.
                System.Xml.XmlNode AResultNode = XmlPermissionsDoc.SelectSingleNode(string.Format("/permissions/module[@namespace = '{0}']/options/option[@name = '{1}']", NamespaceRequested, NameRequested));

                // Both parts must be non-empty and the node must exist.
                return string.IsNullOrEmpty(NamespaceRequested) == false && string.IsNullOrEmpty(NameRequested) == false && AResultNode != null;
            }

            // A missing document or an empty action is never authorized.
            return false;
        }

        #endregion

        #region IRenderable Members

        /// <summary>
        /// Just a dummy render method because this class does not render
        /// any information.
        /// </summary>
        /// <returns></returns>
        public string Render()
        {
            // Without a transformer there is nothing to produce, so the result is always empty.
            return string.Empty;
        }

        public string Render(Zalneza.Common.WebAppFramework.Transform.ITransform ATransformer)
        {
            // Delegates to Transform, which throws rather than returning empty on bad input.
            return Transform(ATransformer);
        }

        /// <summary>
        /// This method will transform the permissions document based upon the ITransform
        /// interface passed by the caller.
        /// </summary>
        /// <param name="ATransformer"></param>
        /// <returns></returns>
        private string Transform(Zalneza.Common.WebAppFramework.Transform.ITransform ATransformer)
        {
            // A null transformer throws ArgumentException.
            if (ATransformer != null)
            {
                if (XmlPermissionsDoc != null)
                {
                    // The transformer receives the whole document, including recents and undoables
                    // added after caching.
                    return ATransformer.Transform(XmlPermissionsDoc);
                }
                else
                {
                    // Reached only if no document was ever created.
                    throw new Exception("Permissions document did not load properly.");
                }
            }
            else
            {
                throw new ArgumentException("ITransform interface argument is null.");
            }
        }

        #endregion
    }
}
