/*
 * Builds the data for one list page for each request. On construction it reads request parameters
 * and appSettings, opens a database connection and loads an XML template. The template comes from
 * the session cache on a form post, and otherwise from a file named after the subclass. It then
 * rewrites that template in place with permissions, encoded names, the current activity and filter
 * values. Subclasses run their list query with the pagination, sort and filter parameter helpers
 * and add rows under /template/list/items. Render or AcquireHTMLHead then hands the changed
 * XmlDocument to an ITransform, and Dispose closes the connection that every step shares.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Security;
using System.Security.Permissions;
using System.Web;
using System.Xml;
using System.IO;
using System.Globalization;
using System.Collections.Generic;

using Zalneza.Common.Persistence;
using Zalneza.Common.WebAppFramework.Transform;
using Zalneza.Common.WebAppFramework.Collection;
using Zalneza.Common.Database;

namespace Zalneza.Common.WebAppFramework
{
    /// <summary>
    /// Abstract base for list pages; the subclass's type name picks the template file and the cache
    /// key. A subclass named CustomerList loads templates.path.default + "customer" +
    /// templates.default.suffix, because the name is lowercased and every "list" in it is removed.
    /// </summary>
    public abstract class ListHandlerTemplate : IListHandler, IRenderable, IWebAware, IDisposable
    {
        // Page-referenced members
        protected string Identity;
        /// <summary>
        /// Like Identity, these hold the decoded values of the second to fourth identity request
        /// parameters, and stay null when the request does not carry them.
        /// </summary>
        protected string SecondIdentity;
        protected string ThirdIdentity;
        protected string FourthIdentity;
        /// <summary>
        /// Holds the decoded type parameter. It is an empty string rather than null when absent,
        /// which is what keeps EncodedType null in that case.
        /// </summary>
        protected string Type;
        /// <summary>
        /// Used by ManufactureUrl as the ready-encoded type whenever a caller passes no type of its
        /// own.
        /// </summary>
        protected string EncodedType;
        protected string LanguageCode;
        /// <summary>
        /// Prefix put in front of every URL that ManufactureUrl builds; it is empty when
        /// document.url.secure is not configured.
        /// </summary>
        protected string SecureDocumentUrl;
        /// <summary>
        /// Request parameter names read from appSettings. The same names are used to read values in
        /// Initialize and to write query keys in ManufactureUrl, so links built here round-trip
        /// into the identity fields of the next page.
        /// </summary>
        protected string TypeParamName;
        protected string IdentityParamName;
        protected string SecondIdentityParamName;
        protected string ThirdIdentityParamName;
        protected string FourthIdentityParamName;
        /// <summary>
        /// The database connection opened during construction and closed by Dispose; the action
        /// journal, security handler and preference handler are all given this same connection.
        /// </summary>
        protected IDbConnection ADataView;
        /// <summary>
        /// Optional hook called with a datum name and its raw value. When set, both row-based
        /// AppendItem forms store the ToString of its result instead of the raw value, so it must
        /// not return null.
        /// </summary>
        protected ListItemValueFormatter AListItemValueFormatter;

        // Class private members (repositories, etc.)
        private IActionJournal AnActionJournal;
        /// <summary>
        /// Can be null. The methods here that use it test it first, and IsAuthorized and Transform
        /// fall back to false and an empty string without it.
        /// </summary>
        private ISecurityHandler ASecurityHandler;
        private IPreferenceHandler APreferenceHandler;
        /// <summary>
        /// Supplies the current page index from the request, using the configured items-per-page
        /// count.
        /// </summary>
        private DefaultPaginationAdapter APaginationAdapter;
        /// <summary>
        /// Built only after the template is loaded, because it is given the names of the columnable
        /// datums found in it.
        /// </summary>
        private DefaultSortAdapter ASortAdapter;
        /// <summary>
        /// Built from the request parameter names derived from the filterable datums in the
        /// template.
        /// </summary>
        private DefaultSearchAdapter ASearchAdapter;
        /// <summary>
        /// Can be null. It is used to read a cached template on a form post and to drop that cache
        /// entry at the end of construction.
        /// </summary>
        private ICacheProvider ACacheProvider;

        //  Class private members 
        private string CacheName;
        /// <summary>
        /// True only when the request has a form collection with at least one named key; this alone
        /// decides whether the cached template may be used.
        /// </summary>
        private bool PostExists;
        /// <summary>
        /// Page index taken from the pagination adapter and sent to the list procedure as an
        /// input/output parameter.
        /// </summary>
        private ulong CurrentPageIndex;
        /// <summary>
        /// Read from pages.columnar.items.per. ulong.TryParse leaves 0 here when the setting is
        /// missing, negative or not a number.
        /// </summary>
        private ulong ItemsPerPage;
        /// <summary>
        /// Absolute URL of this request after Utils.WebUtilities.SanitizeURL; it is written as the
        /// call-back attribute of the activities node.
        /// </summary>
        private string CurrentPage;
        /// <summary>
        /// Where the page should return to, chosen in Initialize; it is written encoded into the
        /// redirect attribute of the activities node.
        /// </summary>
        protected string Redirect;

        // Messaging
        protected HttpRequest Request;
        /// <summary>
        /// Taken from the current HttpApplication in Initialize; subclasses use these directly.
        /// </summary>
        protected HttpResponse Response;
        protected System.Web.SessionState.HttpSessionState Session;

        // XML-related
        private string TemplatePath;
        /// <summary>
        /// Working copy of the template for this request. Every method reads it or changes it in
        /// place, and the transformer renders its final state.
        /// </summary>
        private XmlDocument XmlTemplateDoc;
        /// <summary>
        /// The /template/list/items node, which receives every appended item and section item. It
        /// is null when the template has no such node.
        /// </summary>
        private XmlNode ItemsParentNode;

        /// <summary>
        /// All setup runs here, so a subclass cannot be built outside a request. Any failure in
        /// Initialize reaches the caller of new.
        /// </summary>
        public ListHandlerTemplate()
        {
            Initialize();
        }

        /// <summary>
        /// Virtual so a subclass can release its own resources; an override has to call
        /// base.Dispose to close the shared connection.
        /// </summary>
        public virtual void Dispose()
        {
            CloseDataView();
        }

        /// <summary>
        /// The order of steps matters. Request values come before the connection, the connection
        /// before the handlers that receive it, the handlers before the template, and the template
        /// before every step that edits it or reads datum lists from it.
        /// </summary>
        private void Initialize()
        {
            // HTTP-related
            try
            {
                // HttpApplication throws HttpException when the request or session is not
                // available in the current context; that case is re-thrown with a message naming
                // this class.
                Request = HttpContext.Current.ApplicationInstance.Request;
                Response = HttpContext.Current.ApplicationInstance.Response;
                Session = HttpContext.Current.ApplicationInstance.Session;
            }
            catch (HttpException)
            {
                throw new HttpException("Problem initializing the ListHandlerTemplate class. Unable to access the http request and/or session object from the current http context.");
            }

            // Get secure document URL
            SecureDocumentUrl = (ConfigurationManager.AppSettings["document.url.secure"] != null ? ConfigurationManager.AppSettings["document.url.secure"] : string.Empty);

            // Get request param names
            IdentityParamName =  (ConfigurationManager.AppSettings["request.params.identity"] != null ? ConfigurationManager.AppSettings["request.params.identity"] : string.Empty);
            SecondIdentityParamName =  (ConfigurationManager.AppSettings["request.params.secondidentity"] != null ? ConfigurationManager.AppSettings["request.params.secondidentity"] : string.Empty);
            ThirdIdentityParamName =  (ConfigurationManager.AppSettings["request.params.thirdidentity"] != null ? ConfigurationManager.AppSettings["request.params.thirdidentity"] : string.Empty);
            FourthIdentityParamName =  (ConfigurationManager.AppSettings["request.params.fourthidentity"] != null ? ConfigurationManager.AppSettings["request.params.fourthidentity"] : string.Empty);
            TypeParamName = (ConfigurationManager.AppSettings["request.params.type"] != null ? ConfigurationManager.AppSettings["request.params.type"] : string.Empty);

            // Get request params
            Identity = (Request[IdentityParamName] != null ? Utils.Utilities.Decode(Request[IdentityParamName]) : null);
            // Each parameter is decoded with Utils.Utilities.Decode only when the request contains
            // it.
            SecondIdentity = (Request[SecondIdentityParamName] != null ? Utils.Utilities.Decode(Request[SecondIdentityParamName]) : null);
            ThirdIdentity = (Request[ThirdIdentityParamName] != null ? Utils.Utilities.Decode(Request[ThirdIdentityParamName]) : null);
            FourthIdentity = (Request[FourthIdentityParamName] != null ? Utils.Utilities.Decode(Request[FourthIdentityParamName]) : null);
            // Type falls back to an empty string instead of null, so string.IsNullOrEmpty on the
            // next line covers both the absent and the empty case.
            Type = (Request[TypeParamName] != null ? Utils.Utilities.Decode(Request[TypeParamName]) : string.Empty);
            EncodedType = (!string.IsNullOrEmpty(Type) ? Utils.Utilities.Encode(Type) : null);
            // Key under which a template copy is cached for this session and page type. For
            // example, session "abc" and class CustomerList give "abc.CustomerList.cache".
            CacheName = string.Format("{0}.{1}.cache", Session.SessionID, GetType().Name);
            // HasKeys is false for an empty form, so a bare POST with no fields counts as no post
            // and loads the template file.
            PostExists = (Request.Form != null && Request.Form.HasKeys());
            // Language used in the lang() XPath tests for the subtitle and the breadcrumb memo; it
            // defaults to "EN".
            LanguageCode = (ConfigurationManager.AppSettings["templates.default.language"] != null ? ConfigurationManager.AppSettings["templates.default.language"] : "EN");

            // Get current URL (may need to strip out certain parameters)
            CurrentPage = Utils.WebUtilities.SanitizeURL(Request.Url.AbsoluteUri);
            // Redirect target in order of preference: the query-string value, then the form value
            // (both decoded), then the referrer URL as it stands, then page.user.index, and
            // finally "index.aspx".
            Redirect = (Request.QueryString[ConfigurationManager.AppSettings["request.params.redirect"]] != null ? Utils.Utilities.Decode(Request.QueryString[ConfigurationManager.AppSettings["request.params.redirect"]]) : Request.Form[ConfigurationManager.AppSettings["request.params.redirect"]] != null ? Utils.Utilities.Decode(Request.Form[ConfigurationManager.AppSettings["request.params.redirect"]]) : Request.UrlReferrer != null ? Request.UrlReferrer.AbsoluteUri : (ConfigurationManager.AppSettings["page.user.index"] != null ? ConfigurationManager.AppSettings["page.user.index"] : "index.aspx"));

            // Open data view
            OpenDataView();

            // Instantiate repository objects
            AnActionJournal = ActionJournalFactory.DefaultInstance().AcquireActionJournal(null, ADataView);
            ACacheProvider = CacheProviderFactory.DefaultInstance().AcquireCacheProvider(null);
            ASecurityHandler = SecurityHandlerFactory.DefaultInstance().AcquireSecurityHandler(null, ADataView);
            APreferenceHandler = PreferenceHandlerFactory.DefaultInstance().AcquirePreferenceHandler(null, ADataView);

            // Pagination
            ulong.TryParse(ConfigurationManager.AppSettings["pages.columnar.items.per"], out ItemsPerPage);
            APaginationAdapter = new DefaultPaginationAdapter(ItemsPerPage);
            // CurrentPageIndex is later sent as the PageIndex parameter and may be replaced by the
            // procedure's returned value through AppendRecordCount.
            CurrentPageIndex = APaginationAdapter.AcquireCurrentPage();

            // Acquire template; on failure no caller gets this object to dispose, so close the data view here
            try
            {
                AcquireTemplate();
            }
            catch
            {
                // The throw with no operand re-raises the same exception with its stack trace
                // after the connection has been closed.
                CloseDataView();
                throw;
            }

            // Template group-specific
            DeriveEncodedType();
            // These run on both a file template and a cached one. Encoded names and permissions
            // are therefore recomputed on every request, and current-activity is reset each time.
            ResolvePermissibleActivities();
            ApplyActivityMetaData();
            AssignCurrentActivity();

            // Query needed (and persistent) nodes
            QueryListItemsParentNode();

            // Sorting & searching
            ASortAdapter = new DefaultSortAdapter(AssembleSortables(), APreferenceHandler);
            // The search adapter gets the namespaced request parameter names built by
            // AssembleSearchables.
            ASearchAdapter = new DefaultSearchAdapter(AssembleSearchables());
            // Must follow the creation of ASearchAdapter, because AppendFilterValues does nothing
            // when the adapter is null.
            AppendFilterValues();

            // Discard cache object if exists
            if (ACacheProvider != null)
            {
                // Runs whether or not the cache was read above. A cached copy therefore serves one
                // construction, and the next request without a newly stored entry loads the
                // template file again.
                ACacheProvider.Discard(CacheName);
            }
        }

        #region Private utility methods

        /// <summary>
        /// Opens a connection only when none is held, so calling it again does not open a second
        /// one.
        /// </summary>
        private void OpenDataView()
        {
            if (ADataView == null)
            {
                ADataView = DbConnectionFactory.DefaultInstance().AcquireDbConnection();
            }
        }

        /// <summary>
        /// Setting the field to null after disposing makes later calls, such as a second Dispose,
        /// do nothing.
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
        /// Fills XmlTemplateDoc from one of two sources or throws. A form post with an unexpired
        /// LONG_CACHE_PERIOD cache entry uses the cache; otherwise the template file is used, which
        /// needs both template path settings.
        /// </summary>
        private void AcquireTemplate()
        {
            // Instantiate XML document
            XmlTemplateDoc = new XmlDocument();

            // Use the cached template when form data is posted and the cache is still fresh
            if (PostExists && ACacheProvider != null && !ACacheProvider.HasExpired(CacheName, CachePeriods.LONG_CACHE_PERIOD))
            {
                try
                {
                    // The cached object's ToString must produce the template XML text; a parse
                    // failure is re-thrown with the cache name.
                    XmlTemplateDoc.LoadXml(ACacheProvider.Read(CacheName).ToString());
                }
                catch (Exception e)
                {
                    throw new Exception(String.Format("Unable to acquire the cached template file ({0}): {1}", CacheName, e.Message));
                }
            }
            else if (ConfigurationManager.AppSettings["templates.path.default"] != null && ConfigurationManager.AppSettings["templates.default.suffix"] != null)
            {
                // Derive template file path
                TemplatePath = string.Format("{0}{1}{2}", ConfigurationManager.AppSettings["templates.path.default"], GetType().Name.ToLower().Replace("list", string.Empty), ConfigurationManager.AppSettings["templates.default.suffix"]);

                // Acquire template XML document
                var ReadingPermission = new FileIOPermission(FileIOPermissionAccess.Read, TemplatePath);
                // The file must exist and both a read and a write FileIOPermission must be granted
                // for the path; if any of these is missing, the else branch below throws.
                var WritingPermission = new FileIOPermission(FileIOPermissionAccess.Write, TemplatePath);

                // Check for permission
                if (File.Exists(TemplatePath) && SecurityManager.IsGranted(ReadingPermission) && SecurityManager.IsGranted(WritingPermission))
                {
                    try
                    {
                        // Load failures such as malformed XML are re-thrown as a plain Exception
                        // that carries the path and the original message.
                        XmlTemplateDoc.Load(TemplatePath);
                    }
                    catch (Exception e)
                    {
                        throw new Exception(String.Format("Unable to acquire the template file ({0}): {1}", TemplatePath, e.Message));
                    }
                }
                else
                {
                    throw new Exception(String.Format("Template file ({0}) not found or is not both readable and writable.", TemplatePath));
                }
            }
            else
            {
                // Reached when either templates.path.default or templates.default.suffix is
                // absent, whether or not a cache entry exists.
                throw new Exception("Configuration constants templates.path.default and/or templates.default.suffix not found in web.config file.");
            }
        }

        /// <summary>
        /// Writes encoded forms of names into the template. encoded-type comes from meta-info/type,
        /// and each columnable datum gets encoded-name from its name. Every columnable datum must
        /// already have both a name and an encoded-name attribute, because the attribute indexer
        /// returns null for a missing one.
        /// </summary>
        private void DeriveEncodedType()
        {
            if (XmlTemplateDoc != null)
            {
                XmlNode EncodedTypeNode = XmlTemplateDoc.SelectSingleNode("/template/meta-info/encoded-type");
                // The encoded-type node is filled only if present, but when it is present the
                // meta-info/type node must exist as well.
                if (EncodedTypeNode != null) EncodedTypeNode.InnerText = Utils.Utilities.Encode(XmlTemplateDoc.SelectSingleNode("/template/meta-info/type").InnerText);

                // Inject encoded names into columnable data template
                XmlNodeList Data = XmlTemplateDoc.SelectNodes("/template/data/datum[@columnable = 'true']");
                if (Data != null && Data.Count > 0)
                {
                    foreach (XmlNode Datum in Data)
                    {
                        Datum.Attributes["encoded-name"].Value = Utils.Utilities.Encode(Datum.Attributes["name"].Value);
                    }
                }
            }
        }

        /// <summary>
        /// Marks each activity's permissible attribute "true" or "false" from the security handler.
        /// A key with no colon is given the module as a prefix: module "Sales" and key "view" give
        /// "Sales:view", while "Admin:purge" is kept as it is. The template must contain
        /// meta-info/module.
        /// </summary>
        private void ResolvePermissibleActivities()
        {
            if (XmlTemplateDoc != null && ASecurityHandler != null)
            {
                string ModuleName = XmlTemplateDoc.SelectSingleNode("/template/meta-info/module").InnerText;
                XmlNodeList Activities = XmlTemplateDoc.SelectNodes("/template/activities/activity");
                if (Activities != null && Activities.Count > 0)
                {
                    string ActivityKey = string.Empty;
                    foreach (XmlNode Activity in Activities)
                    {
                        ActivityKey = Activity.Attributes["key"].Value;
                        ActivityKey = (ActivityKey.IndexOf(':') >= 0 ? ActivityKey : string.Format("{0}:{1}", ModuleName, ActivityKey));
                        Activity.Attributes["permissible"].Value = ASecurityHandler.IsAuthorized(ActivityKey).ToString().ToLower();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the call-back URL and the encoded redirect onto the activities node. It also
        /// fills encoded-data-type only where data-type is set and encoded-data-type is still
        /// empty, so a value already present in the template is kept.
        /// </summary>
        private void ApplyActivityMetaData()
        {
            if (XmlTemplateDoc != null)
            {
                XmlNode ActivitiesNode = XmlTemplateDoc.SelectSingleNode("/template/activities");
                if (ActivitiesNode != null)
                {
                    ActivitiesNode.Attributes["call-back"].Value = CurrentPage;
                    ActivitiesNode.Attributes["redirect"].Value = Utils.Utilities.Encode(Redirect);

                    // Encode data types
                    XmlNodeList ActivityNodes = ActivitiesNode.SelectNodes("activity[(@data-type != '') and (@encoded-data-type = '')]");
                    if (ActivityNodes != null && ActivityNodes.Count > 0)
                    {
                        foreach (XmlNode ActivityNode in ActivityNodes)
                        {
                            ActivityNode.Attributes["encoded-data-type"].Value = Utils.Utilities.Encode(ActivityNode.Attributes["data-type"].Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the encoded value on every identity with that id, across all activities. It does
        /// nothing when the name is empty, the value is null or no identity matches.
        /// </summary>
        protected void AssignActivityIdentity(string IdentityName, object IdentityValue)
        {
            // Make sure both arguments are valid
            if (!string.IsNullOrEmpty(IdentityName) && IdentityValue != null && XmlTemplateDoc != null)
            {
                // Attempt to acquire identity nodes that match arguments
                XmlNodeList IdentityNodes = XmlTemplateDoc.SelectNodes(string.Format("/template/activities/activity/identities/identity[@id = '{0}']", IdentityName));
                if (IdentityNodes != null && IdentityNodes.Count > 0)
                {
                    // Iterate over identities and replace values
                    foreach (XmlNode IdentityNode in IdentityNodes)
                    {
                        IdentityNode.Attributes["datum"].Value = Utils.Utilities.Encode(IdentityValue.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Sets the subtitle in the current language, writing an empty string for null. The
        /// template must have a subtitle for LanguageCode, since SelectSingleNode returns null when
        /// it has none.
        /// </summary>
        protected void AssignSubtitle(string SubTitle)
        {
            if (XmlTemplateDoc != null)
            {
                XmlTemplateDoc.SelectSingleNode(string.Format("/template/meta-info/subtitle[lang('{0}')]", LanguageCode)).InnerText = (SubTitle != null ? SubTitle : string.Empty);
            }
        }

        /// <summary>
        /// Sets current-activity from the activity.view setting. AdornCrumb later picks the
        /// activity whose type equals this value.
        /// </summary>
        protected void AssignCurrentActivity()
        {
            if (XmlTemplateDoc != null)
            {
                XmlNode ActivitiesNode = XmlTemplateDoc.SelectSingleNode("/template/activities");
                if (ActivitiesNode != null)
                {
                    ActivitiesNode.Attributes["current-activity"].Value = ConfigurationManager.AppSettings["activity.view"];
                }
            }
        }

        /// <summary>
        /// Modifies an input element's length or size attribute. Use '' to set value to default.
        /// </summary>
        /// <param name="DatumName">The unencoded name of the datum element to modify.</param>
        /// <param name="LengthOrSize">The new length or value of the associated input element.</param>
        protected void ModifyInputLengthOrSize(string DatumName, string LengthOrSize)
        {
            // An empty name or an unknown datum throws ArgumentException, while a datum without
            // display/input is left unchanged.
            if (!string.IsNullOrEmpty(DatumName))
            {
                XmlNode DatumNode = AcquireDatumNode(DatumName);
                if (DatumNode != null)
                {
                    XmlNode DisplayNode = DatumNode.SelectSingleNode("display/input");
                    if (DisplayNode != null)
                    {
                        // Passing null writes an empty string, which the summary above describes
                        // as the default.
                        DisplayNode.Attributes["length-or-size"].Value = LengthOrSize != null ? LengthOrSize : string.Empty;
                    }
                }
                else throw new ArgumentException(string.Format("Datum Node with name {0} could not be acquired.", DatumName));

            }
            else throw new ArgumentException(string.Format("DatumName cannot be empty or null."));
        }

        /// <summary>
        /// Modifies an output display type and sets the corresponding columnarity. Use 'none' to turn off.
        /// </summary>
        /// <param name="DatumName">The unencoded name of the datum type to be assigned a new display type.</param>
        protected void ModifyOutputDisplayType(string DatumName)
        {
            // "none" also sets the datum's columnable flag to "false", removing it from the
            // columns.
            ModifyOutputDisplayType(DatumName, "none");
        }

        protected void ModifyOutputDisplayType(string DatumName, string DisplayType)
        {
            if (!string.IsNullOrEmpty(DatumName))
            {
                XmlNode DatumNode = AcquireDatumNode(DatumName);
                if (DatumNode != null)
                {
                    XmlNode DisplayNode = DatumNode.SelectSingleNode("display/output");
                    if (DisplayNode != null)
                    {
                        DisplayNode.Attributes.GetNamedItem("type").Value = DisplayType != null ? DisplayType : string.Empty;
                        // GetNamedItem returns null for a missing attribute, so the datum needs a
                        // columnable attribute and the output node a type attribute.
                        DatumNode.Attributes.GetNamedItem("columnable").Value = (DisplayType != null && DisplayType.ToLower() != "none" ? DatumNode.Attributes.GetNamedItem("columnable").Value : bool.FalseString.ToLower());
                    }
                }
                else throw new ArgumentException(string.Format("Datum Node with name {0} could not be acquired.", DatumName));
            }
            else throw new ArgumentException(string.Format("DatumName cannot be empty or null."));
        }

        /// <summary>
        /// Modifies a filter display type and sets the corresponding columnarity. Use 'none' to turn off.
        /// </summary>
        /// <param name="DatumName">The unencoded name of the datum type to be assigned a new display type.</param>
        protected void ModifyFilterDisplayType(string DatumName)
        {
            // "none" also sets filterable to "false", which removes the datum from later filter
            // queries.
            ModifyFilterDisplayType(DatumName, "none");
        }

        /// <summary>
        /// Works like ModifyOutputDisplayType on display/filter, forcing filterable to "false" for
        /// null or "none". Sort and search names were collected in the constructor, so changes made
        /// later do not alter those lists.
        /// </summary>
        protected void ModifyFilterDisplayType(string DatumName, string DisplayType)
        {
            if (!string.IsNullOrEmpty(DatumName))
            {
                XmlNode DatumNode = AcquireDatumNode(DatumName);
                if (DatumNode != null)
                {
                    XmlNode DisplayNode = DatumNode.SelectSingleNode("display/filter");
                    if (DisplayNode != null)
                    {
                        DisplayNode.Attributes.GetNamedItem("type").Value = DisplayType != null ? DisplayType : string.Empty;
                        DatumNode.Attributes.GetNamedItem("filterable").Value = (DisplayType != null && DisplayType.ToLower() != "none" ? DatumNode.Attributes.GetNamedItem("filterable").Value : bool.FalseString.ToLower());
                    }
                }
                else throw new ArgumentException(string.Format("Datum Node with name {0} could not be acquired.", DatumName));
            }
            else throw new ArgumentException(string.Format("DatumName cannot be empty or null."));
        }

        /// <summary>
        /// Stores the list items node so each append does not have to query for it; it stays null
        /// when the template lacks the node.
        /// </summary>
        private void QueryListItemsParentNode()
        {
            if (XmlTemplateDoc != null)
            {
                ItemsParentNode = XmlTemplateDoc.SelectSingleNode("/template/list/items");
            }
        }

        /// <summary>
        /// Returns the names of all columnable datums in document order, the same set that
        /// DeriveEncodedType encodes. The list is empty, not null, when there are none.
        /// </summary>
        private List<string> AssembleSortables()
        {
            List<string> Sortables = new List<string>();
            if (XmlTemplateDoc != null)
            {
                // Get all sortable datums
                XmlNodeList SortableDatums = XmlTemplateDoc.SelectNodes("/template/data/datum[@columnable = 'true']");
                if (SortableDatums != null && SortableDatums.Count > 0)
                {
                    foreach (XmlNode SortableDatum in SortableDatums)
                    {
                        Sortables.Add(SortableDatum.Attributes["name"].Value);
                    }
                }
            }
            return Sortables;
        }

        /// <summary>
        /// Turns each visible filterable datum into request parameter names with the configured
        /// prefix. With the prefix "f_", a date datum "created" gives "f_created_begin" and
        /// "f_created_end", and a text datum "title" gives "f_title". A missing prefix is formatted
        /// as an empty string.
        /// </summary>
        private List<string> AssembleSearchables()
        {
            List<string> Searchables = new List<string>();
            if (XmlTemplateDoc != null)
            {
                // Get all filterable datums including date-based datums (which have multiple params)
                XmlNodeList FilterableDatums = XmlTemplateDoc.SelectNodes("/template/data/datum[@filterable = 'true' and display/filter/@type != 'none' and display/filter/@type != '']");
                if (FilterableDatums != null && FilterableDatums.Count > 0)
                {
                    string SearchableType, SearchableName;

                    // Setup filter namespace
                    string FilterNamespace = ConfigurationManager.AppSettings["request.filter.namespace"];

                    // Iterate over datums and compose appropriate request params
                    foreach (XmlNode FilterableDatum in FilterableDatums)
                    {
                        // Each filterable datum must have meta-info/type; date and datetime (in
                        // any case) expand to two names.
                        SearchableType = FilterableDatum.SelectSingleNode("meta-info/type").InnerText;
                        SearchableName = FilterableDatum.Attributes["name"].Value;

                        switch (SearchableType.ToLower())
                        {
                            case "date":
                            case "datetime":
                                Searchables.Add(string.Format("{1}{0}_begin", SearchableName, FilterNamespace));
                                Searchables.Add(string.Format("{1}{0}_end", SearchableName, FilterNamespace));
                                break;
                            default:
                                Searchables.Add(string.Format("{1}{0}", SearchableName, FilterNamespace));
                                break;
                        }
                    }
                }
            }
            return Searchables;
        }

        /// <summary>
        /// Copies the request's filter values into the template. A date or datetime datum whose
        /// begin and end both parse adds a FilterDateCollectionHandler collection. Every other type
        /// adds its value as text under meta-info/value, which AssignFilterParams later reads.
        /// </summary>
        private void AppendFilterValues()
        {
            if (XmlTemplateDoc != null && ASearchAdapter != null)
            {
                XmlNodeList FilterableDatums = XmlTemplateDoc.SelectNodes("/template/data/datum[@filterable = 'true' and display/filter/@type != 'none' and display/filter/@type != '']");
                if (FilterableDatums != null && FilterableDatums.Count > 0)
                {
                    // Search Parameter fields
                    string SearchableType, SearchableName;
                    object SearchableValue = null;
                    DateTime SearchBeginValue = DateTime.MinValue;
                    DateTime SearchEndValue = DateTime.MinValue;

                    foreach (XmlNode FilterableDatum in FilterableDatums)
                    {
                        SearchableType = FilterableDatum.SelectSingleNode("meta-info/type").InnerText;
                        SearchableName = FilterableDatum.Attributes["name"].Value;
                        // Fetched for every datum but used only in the default branch; date types
                        // ask for their _begin and _end values separately.
                        SearchableValue = ASearchAdapter.AcquireFilterValue(SearchableName);

                        switch (SearchableType.ToLower())
                        {
                            case "date":
                            case "datetime":
                                // A failed DateTime.TryParse sets its output to DateTime.MinValue,
                                // so the check below treats an unparsable value and a missing
                                // value alike.
                                DateTime.TryParse(ASearchAdapter.AcquireFilterValue(string.Format("{0}_begin", SearchableName)), out SearchBeginValue);
                                DateTime.TryParse(ASearchAdapter.AcquireFilterValue(string.Format("{0}_end", SearchableName)), out SearchEndValue);
                                // Both ends must be present. A one-sided date range adds no
                                // collection, and a value that parses to MinValue itself also
                                // counts as absent.
                                if (SearchBeginValue != DateTime.MinValue && SearchEndValue != DateTime.MinValue)
                                {
                                    AppendCollection(new FilterDateCollectionHandler(SearchableName, SearchBeginValue, SearchEndValue));
                                }
                                break;
                            default:
                                XmlNode MetaValueNode = FilterableDatum.SelectSingleNode("meta-info/value");
                                // A datum without meta-info/value is skipped, and a null filter
                                // value is written as an empty string.
                                if (MetaValueNode != null) MetaValueNode.AppendChild(XmlTemplateDoc.CreateTextNode(SearchableValue != null ? SearchableValue.ToString() : string.Empty));
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the datum's current value into meta-info/previous-value and then stores the new
        /// value as text. A null value or an unknown datum throws, and the datum must have both
        /// child nodes.
        /// </summary>
        protected void AssignTemplateValue(string DatumName, object DatumValue)
        {
            if (DatumValue != null)
            {
                XmlNode DatumNode = AcquireDatumNode(DatumName);
                if (DatumNode != null)
                {
                    XmlNode MetaValueNode = DatumNode.SelectSingleNode("meta-info/value");
                    XmlNode PreviousMetaValueNode = DatumNode.SelectSingleNode("meta-info/previous-value");

                    PreviousMetaValueNode.InnerText = MetaValueNode.InnerText;
                    MetaValueNode.InnerText = DatumValue.ToString();
                }
                else
                {
                    throw new ArgumentException(string.Format("Datum Node with name {0} could not be acquired.", DatumName));
                }
            }
            else
            {
                throw new ArgumentException(string.Format("DatumValue cannot be null."));
            }
        }

        /// <summary>
        /// Returns the first datum whose name matches exactly, or null when there is no template,
        /// the name is empty or nothing matches.
        /// </summary>
        private XmlNode AcquireDatumNode(string DatumName)
        {
            if (XmlTemplateDoc != null && !string.IsNullOrEmpty(DatumName))
            {
                return XmlTemplateDoc.SelectSingleNode(string.Format("/template/data/datum[@name = '{0}']", DatumName));
            }
            return null;
        }

        #endregion

        #region IListHandler implementation

        #region Protected render-related methods

        /// <summary>
        /// Passes the key to the security handler unchanged, without the module prefix that
        /// ResolvePermissibleActivities adds, and returns false when there is no handler.
        /// </summary>
        protected bool IsAuthorized(string RequestedAction)
        {
            return (ASecurityHandler != null && ASecurityHandler.IsAuthorized(RequestedAction));
        }

        /// <summary>
        /// Does nothing without an action journal; otherwise it records a field, value and type for
        /// the journal's next entry.
        /// </summary>
        protected void AppendAffectedItem(string FieldName, object Value, DbType Type)
        {
            if (AnActionJournal != null) AnActionJournal.AppendAffectedItem(FieldName, Value, Type);
        }

        /// <summary>
        /// Shorthand that posts the entry with Severity.Informational.
        /// </summary>
        protected void PostEntry(string ActionId, string Narrative)
        {
            PostEntry(ActionId, Narrative, Severity.Informational);
        }

        /// <summary>
        /// Any exception from the journal is caught and dropped, so a failure to journal never
        /// reaches the caller of PostEntry.
        /// </summary>
        protected void PostEntry(string ActionId, string Narrative, Severity EntrySeverity)
        {
            if (AnActionJournal != null)
            {
                try
                {
                    AnActionJournal.PostEntry(ActionId, Narrative, EntrySeverity);
                }
                catch (Exception) { }
            }
        }

        #endregion


        /// <summary>
        /// Returns an empty string here; subclasses override it to produce output.
        /// </summary>
        public virtual string Render()
        {
            return string.Empty;
        }

        /// <summary>
        /// A null transformer gives an empty string; otherwise the template is rendered through
        /// Transform.
        /// </summary>
        public virtual string Render(ITransform ATransformer)
        {
            if (ATransformer == null) return string.Empty;
            return Transform(ATransformer);
        }

        /// <summary>
        /// A security-based transformer is given to the security handler instead of the template.
        /// It yields an empty string when there is no handler, no template or no transformer.
        /// </summary>
        protected string Transform(ITransform ATransformer)
        {
            if (ATransformer != null && XmlTemplateDoc != null)
            {
                if (ATransformer.IsSecurityBased())
                    return ASecurityHandler != null ? ASecurityHandler.Render(ATransformer) : string.Empty;
                else
                    return ATransformer.Transform(XmlTemplateDoc);
            }
            return string.Empty;
        }

        /// <summary>
        /// Uses a new HTMLHeadTransformer each time.
        /// </summary>
        public string AcquireHTMLHead()
        {
            return AcquireHTMLHead(new HTMLHeadTransformer());
        }

        /// <summary>
        /// Adds a current-year parameter to the given transformer before rendering, so the caller's
        /// transformer object keeps that parameter afterwards.
        /// </summary>
        public string AcquireHTMLHead(ITransform ATransformer)
        {
            if (ATransformer == null) return string.Empty;
            ATransformer.AddParam("current-year", DateTime.Now.Year);
            return Transform(ATransformer);
        }

        /// <summary>
        /// Finds the memo, in the current language, of the activity whose type equals
        /// current-activity and whose data-type is empty. It then adds "memo: " plus this object's
        /// ToString, so memo "List" and a ToString of "Customers" give "List: Customers".
        /// </summary>
        public void AdornCrumb(IBreadCrumbAdapter AnIBreadCrumbAdapter)
        {
            if (AnIBreadCrumbAdapter != null && XmlTemplateDoc != null)
            {
                XmlNode MemoNode = XmlTemplateDoc.SelectSingleNode(string.Format("/template/activities/activity[@type = ../@current-activity and @data-type = '']/memo[lang('{0}')]", LanguageCode));
                if (MemoNode != null) AnIBreadCrumbAdapter.Add(string.Format("{0}: {1}", MemoNode.InnerText, this));
            }
        }

        /// <summary>
        /// Writes the filtered-by text onto the list node; a null or empty value leaves it
        /// unchanged.
        /// </summary>
        protected void ApplyFilteredBy(string FilteredBy)
        {
            if (XmlTemplateDoc != null && !string.IsNullOrEmpty(FilteredBy))
            {
                XmlNode ListNode = XmlTemplateDoc.SelectSingleNode("/template/list");
                if (ListNode != null)
                {
                    ListNode.Attributes["filtered-by"].Value = FilteredBy;
                }
            }
        }

        #region Item-related methods in the list data section

        protected void AppendRecordCount(IDbCommand ACommand)
        {
            if (XmlTemplateDoc != null && ACommand != null)
            {
                XmlNode ListNode = XmlTemplateDoc.SelectSingleNode("/template/list");
                if (ListNode != null)
                {
                    ListNode.Attributes["record-count"].Value = (ACommand.Parameters["@RecordCount"] != null ? ((IDataParameter) ACommand.Parameters["@RecordCount"]).Value.ToString() : "0");
                    ListNode.Attributes["current-page"].Value = (ACommand.Parameters["@PageIndex"] != null ? ((IDataParameter) ACommand.Parameters["@PageIndex"]).Value.ToString() : "1");
                }
            }
        }

        /// <summary>
        /// The shorter overloads pass null for the optional collections, and the full overload
        /// turns each null into an empty collection.
        /// </summary>
        protected void AppendItem(NameValueCollection ItemData)
        {
            AppendItem(ItemData, null, null, null);
        }

        protected void AppendItem(NameValueCollection ItemData, NameValueCollection EncodedIdentities)
        {
            AppendItem(ItemData, EncodedIdentities, null, null);
        }

        protected void AppendItem(NameValueCollection ItemData, NameValueCollection EncodedIdentities, NameValueCollection EmbeddedLinks)
        {
            AppendItem(ItemData, EncodedIdentities, EmbeddedLinks, null);
        }

        /// <summary>
        /// Adds one item element with one datum child per key, each carrying key, value, url,
        /// encoded-identity and inline-style attributes. The optional collections are looked up by
        /// the same key, and a missing entry is written as empty. For ItemData {name=Ann} and
        /// EmbeddedLinks {name=u}, the result is a datum with key "name", value "Ann" and url "u".
        /// </summary>
        protected void AppendItem(NameValueCollection ItemData, NameValueCollection EncodedIdentities, NameValueCollection EmbeddedLinks, NameValueCollection InlineStyles)
        {
            // A null or empty ItemData adds nothing, not even an empty item.
            if (XmlTemplateDoc != null && ItemData != null && ItemData.Count > 0)
            {
                XmlNode ItemNode = XmlTemplateDoc.CreateElement("item");
                if (EncodedIdentities == null) EncodedIdentities = new NameValueCollection();
                if (EmbeddedLinks == null) EmbeddedLinks = new NameValueCollection();
                if (InlineStyles == null) InlineStyles = new NameValueCollection();

                string DatumUrl, DatumIdentity, DatumInlineStyle;
                // A key with several values in a NameValueCollection is read back by the indexer
                // as one comma-joined string.
                foreach (string DatumName in ItemData.AllKeys)
                {
                    DatumUrl = (EmbeddedLinks[DatumName] != null ? EmbeddedLinks[DatumName] : string.Empty);
                    DatumIdentity = (EncodedIdentities[DatumName] != null ? EncodedIdentities[DatumName] : string.Empty);
                    DatumInlineStyle = (InlineStyles[DatumName] != null ? InlineStyles[DatumName] : string.Empty);

                    XmlNode DatumNode = XmlTemplateDoc.CreateElement("datum");
                    XmlAttribute ADatumKey = XmlTemplateDoc.CreateAttribute("key");
                    XmlAttribute ADatumValue = XmlTemplateDoc.CreateAttribute("value");
                    XmlAttribute ADatumUrl = XmlTemplateDoc.CreateAttribute("url");
                    XmlAttribute ADatumIdentity = XmlTemplateDoc.CreateAttribute("encoded-identity");
                    XmlAttribute ADatumInlineStyle = XmlTemplateDoc.CreateAttribute("inline-style");

                    DatumNode.Attributes.Append(ADatumKey);
                    DatumNode.Attributes.Append(ADatumValue);
                    DatumNode.Attributes.Append(ADatumUrl);
                    DatumNode.Attributes.Append(ADatumIdentity);
                    DatumNode.Attributes.Append(ADatumInlineStyle);
                    // Attribute values are set by adding a text node to the attribute, which has
                    // the same effect as setting its Value.
                    ADatumKey.AppendChild(XmlTemplateDoc.CreateTextNode(DatumName));

                    if (AListItemValueFormatter != null)
                    {
                        ADatumValue.AppendChild(XmlTemplateDoc.CreateTextNode(AListItemValueFormatter(DatumName, ItemData[DatumName]).ToString()));
                    }
                    else
                    {
                        ADatumValue.AppendChild(XmlTemplateDoc.CreateTextNode(ItemData[DatumName]));
                    }

                    ADatumUrl.AppendChild(XmlTemplateDoc.CreateTextNode(DatumUrl));
                    ADatumIdentity.AppendChild(XmlTemplateDoc.CreateTextNode(DatumIdentity));
                    ADatumInlineStyle.AppendChild(XmlTemplateDoc.CreateTextNode(DatumInlineStyle));

                    ItemNode.AppendChild(DatumNode);
                }

                // Requires the template to contain /template/list/items, since ItemsParentNode is
                // null otherwise.
                ItemsParentNode.AppendChild(ItemNode);
            }
        }
        
        protected void AppendItem(IDataReader AReader)
        {
            AppendItem(AReader, null, null, null);
        }

        protected void AppendItem(IDataReader AReader, NameValueCollection EncodedIdentities)
        {
            AppendItem(AReader, EncodedIdentities, null, null);
        }

        protected void AppendItem(IDataReader AReader, NameValueCollection EncodedIdentities, NameValueCollection EmbeddedLinks)
        {
            AppendItem(AReader, EncodedIdentities, EmbeddedLinks, null);
        }

        /// <summary>
        /// Builds the item from the reader's current row, so the caller must already have called
        /// Read successfully. It takes field names from GetName and reads each value by that name,
        /// with the same attributes and lookups as the collection-based overload.
        /// </summary>
        protected void AppendItem(IDataReader AReader, NameValueCollection EncodedIdentities, NameValueCollection EmbeddedLinks, NameValueCollection InlineStyles)
        {
            if (XmlTemplateDoc != null && AReader != null && AReader.FieldCount > 0)
            {
                // Create item node
                XmlNode ItemNode = XmlTemplateDoc.CreateElement("item");

                // Create override collection of encoded identities if necessary
                if (EncodedIdentities == null) EncodedIdentities = new NameValueCollection();

                // Create override collection of embedded links if necessary
                if (EmbeddedLinks == null) EmbeddedLinks = new NameValueCollection();

                // Create override collection of inline styles if necessary
                if (InlineStyles == null) InlineStyles = new NameValueCollection();

                // Iterate over item fields and build sub-structure
                string DatumName, DatumUrl, DatumIdentity, DatumInlineStyle;
                for (int FieldNdx = 0; FieldNdx < AReader.FieldCount; FieldNdx++)
                {
                    // Manufacture datum values
                    DatumName = AReader.GetName(FieldNdx);
                    DatumUrl = (EmbeddedLinks[DatumName] != null ? EmbeddedLinks[DatumName] : string.Empty);
                    DatumIdentity = (EncodedIdentities[DatumName] != null ? EncodedIdentities[DatumName] : string.Empty);
                    DatumInlineStyle = (InlineStyles[DatumName] != null ? InlineStyles[DatumName] : string.Empty);

                    // Create datum node and attributes
                    XmlNode DatumNode = XmlTemplateDoc.CreateElement("datum");
                    XmlAttribute ADatumKey = XmlTemplateDoc.CreateAttribute("key");
                    XmlAttribute ADatumValue = XmlTemplateDoc.CreateAttribute("value");
                    XmlAttribute ADatumUrl = XmlTemplateDoc.CreateAttribute("url");
                    XmlAttribute ADatumIdentity = XmlTemplateDoc.CreateAttribute("encoded-identity");
                    XmlAttribute ADatumInlineStyle = XmlTemplateDoc.CreateAttribute("inline-style");

                    // Attach attributes to datum node
                    DatumNode.Attributes.Append(ADatumKey);
                    DatumNode.Attributes.Append(ADatumValue);
                    DatumNode.Attributes.Append(ADatumUrl);
                    DatumNode.Attributes.Append(ADatumIdentity);
                    DatumNode.Attributes.Append(ADatumInlineStyle);
                    ADatumKey.AppendChild(XmlTemplateDoc.CreateTextNode(DatumName));

                    // If the record set has been formatted with a value formatter, apply it to the value
                    if (AListItemValueFormatter != null)
                    {
                        ADatumValue.AppendChild(XmlTemplateDoc.CreateTextNode(AListItemValueFormatter(DatumName, AReader[DatumName]).ToString()));
                    }
                    else
                    {
                        // A database NULL arrives as DBNull, whose ToString is an empty string, so
                        // such fields get an empty value.
                        ADatumValue.AppendChild(XmlTemplateDoc.CreateTextNode(AReader[DatumName].ToString()));
                    }

                    ADatumUrl.AppendChild(XmlTemplateDoc.CreateTextNode(DatumUrl));
                    ADatumIdentity.AppendChild(XmlTemplateDoc.CreateTextNode(DatumIdentity));
                    ADatumInlineStyle.AppendChild(XmlTemplateDoc.CreateTextNode(DatumInlineStyle));

                    // Attach datum node to item node
                    ItemNode.AppendChild(DatumNode);
                }
                ItemsParentNode.AppendChild(ItemNode);
            }
        }

        /// <summary>
        /// Returns the new element typed as object, so a caller can pass it back as a parent to
        /// nest sections without handling XmlNode itself.
        /// </summary>
        protected object AppendSection(string SectionName)
        {
            return AppendSection(SectionName, null);
        }

        protected object AppendSection(string SectionName, object ParentSection)
        {
            // Any parent that is null or not an XmlNode falls back to the list items node.
            ParentSection = (ParentSection != null && ParentSection is XmlNode ? ParentSection : ItemsParentNode);
            if (XmlTemplateDoc != null && !string.IsNullOrEmpty(SectionName) && ParentSection != null)
            {
                // Returns null instead of throwing when the name is empty or no parent node is
                // available.
                return ((XmlNode)ParentSection).AppendChild(XmlTemplateDoc.CreateElement(SectionName));
            }
            return null;
        }

        protected void AppendSectionItem(string SectionItemName, NameValueCollection ItemData)
        {
            AppendSectionItem(SectionItemName, ItemData, null, null, null);
        }

        protected void AppendSectionItem(string SectionItemName, NameValueCollection ItemData, NameValueCollection EncodedIdentities)
        {
            AppendSectionItem(SectionItemName, ItemData, EncodedIdentities, null, null);
        }

        protected void AppendSectionItem(string SectionItemName, NameValueCollection ItemData, NameValueCollection EncodedIdentities, NameValueCollection EmbeddedLinks)
        {
            AppendSectionItem(SectionItemName, ItemData, EncodedIdentities, EmbeddedLinks, null);
        }

        /// <summary>
        /// Adds an element named SectionItemName with one child element per key, holding the value
        /// as text, under the list items node rather than any section. SectionItemName "total" with
        /// {sum=12} gives a total element with a sum child containing "12". Keys must be valid XML
        /// element names.
        /// </summary>
        protected void AppendSectionItem(string SectionItemName, NameValueCollection ItemData, NameValueCollection EncodedIdentities, NameValueCollection EmbeddedLinks, NameValueCollection InlineStyles)
        {
            if (XmlTemplateDoc != null && ItemData != null && ItemData.Count > 0)
            {
                XmlNode ItemNode = XmlTemplateDoc.CreateElement(SectionItemName);
                if (EncodedIdentities == null) EncodedIdentities = new NameValueCollection();
                if (EmbeddedLinks == null) EmbeddedLinks = new NameValueCollection();
                if (InlineStyles == null) InlineStyles = new NameValueCollection();

                string DatumUrl, DatumIdentity, DatumInlineStyle;
                foreach (string DatumName in ItemData.AllKeys)
                {
                    DatumUrl = (EmbeddedLinks[DatumName] != null ? EmbeddedLinks[DatumName] : string.Empty);
                    DatumIdentity = (EncodedIdentities[DatumName] != null ? EncodedIdentities[DatumName] : string.Empty);
                    DatumInlineStyle = (InlineStyles[DatumName] != null ? InlineStyles[DatumName] : string.Empty);

                    XmlNode DatumNode = XmlTemplateDoc.CreateElement(DatumName);
                    XmlAttribute ADatumUrl = XmlTemplateDoc.CreateAttribute("url");
                    XmlAttribute ADatumIdentity = XmlTemplateDoc.CreateAttribute("encoded-identity");
                    XmlAttribute ADatumInlineStyle = XmlTemplateDoc.CreateAttribute("inline-style");

                    DatumNode.Attributes.Append(ADatumUrl);
                    DatumNode.Attributes.Append(ADatumIdentity);
                    DatumNode.Attributes.Append(ADatumInlineStyle);
                    DatumNode.AppendChild(XmlTemplateDoc.CreateTextNode(ItemData[DatumName]));

                    ADatumUrl.AppendChild(XmlTemplateDoc.CreateTextNode(DatumUrl));
                    ADatumIdentity.AppendChild(XmlTemplateDoc.CreateTextNode(DatumIdentity));
                    ADatumInlineStyle.AppendChild(XmlTemplateDoc.CreateTextNode(DatumInlineStyle));

                    ItemNode.AppendChild(DatumNode);
                }

                ItemsParentNode.AppendChild(ItemNode);
            }
        }

        #endregion

        #region Parameter-related methods for list stored procedures

        /// <summary>
        /// PageIndex is input/output, so the procedure can send back the page it actually used,
        /// while RecordCount is output only. AppendRecordCount reads both back after execution.
        /// </summary>
        protected void AssignPaginationParams(IDbCommand ACommand)
        {
            if (ACommand != null)
            {
                // Set pagination parameters
                Utils.Utilities.AttachParam(ACommand, "PageIndex", CurrentPageIndex, DbType.UInt64, ParameterDirection.InputOutput);
                Utils.Utilities.AttachParam(ACommand, "ItemsPerPage", ItemsPerPage, DbType.UInt64);
                Utils.Utilities.AttachParam(ACommand, "RecordCount", 0, DbType.UInt64, ParameterDirection.Output);
            }
        }

        /// <summary>
        /// Has no null checks; ASortAdapter is always set during construction, and the adapter
        /// receives the command together with the template's default sort.
        /// </summary>
        protected void AssignOrderByParams(IDbCommand ACommand)
        {
            ASortAdapter.AssembleOrderByClause(ACommand, AcquireDefaultSort());
        }

        /// <summary>
        /// Maps each columnable datum marked ASC or DESC to that direction, for example
        /// {created=DESC}. It returns null rather than an empty collection when no datum has a
        /// default sort.
        /// </summary>
        private NameValueCollection AcquireDefaultSort()
        {
            NameValueCollection DefaultSort = null;
            if (XmlTemplateDoc != null)
            {
                // Get all sortable datums
                XmlNodeList SortableDatums = XmlTemplateDoc.SelectNodes("/template/data/datum[@columnable = 'true' and (@default-sort = 'ASC' or @default-sort = 'DESC')]");
                if (SortableDatums != null && SortableDatums.Count > 0)
                {
                    DefaultSort = new NameValueCollection();
                    foreach (XmlNode SortableDatum in SortableDatums)
                    {
                        DefaultSort[SortableDatum.Attributes["name"].Value] = SortableDatum.Attributes["default-sort"].Value;
                    }
                }
            }
            return DefaultSort;
        }

        /// <summary>
        /// Adds one typed parameter for each active filter. An active filter is filterable and
        /// visible, and has a value unless it is a date type. The parameter name is the datum name
        /// in title case without underscores: "order_date" becomes "Order Date" and then
        /// "OrderDate". ToTitleCase leaves words that are all capitals as they are.
        /// </summary>
        protected void AssignFilterParams(IDbCommand ACommand)
        {
            if (XmlTemplateDoc != null && ACommand != null)
            {
                XmlNodeList FilterableDatums = XmlTemplateDoc.SelectNodes("/template/data/datum[@filterable = 'true' and display/filter/@type != '' and display/filter/@type != 'none' and (meta-info/value != '' or display/filter/@type = 'date' or display/filter/@type = 'datetime')]");
                if (FilterableDatums != null && FilterableDatums.Count > 0)
                {
                    string SearchableType, SearchableValue, SearchableParamName;

                    // Setup filter namespace
                    string FilterNamespace = ConfigurationManager.AppSettings["request.filter.namespace"];

                    // Iterate over available filters to assemble dynamic params
                    foreach (XmlNode FilterableDatum in FilterableDatums)
                    {
                        // The type is lowercased so the case labels below match regardless of how
                        // the template writes it.
                        SearchableType = FilterableDatum.SelectSingleNode("meta-info/type").InnerText.ToLower();
                        SearchableValue = FilterableDatum.SelectSingleNode("meta-info/value").InnerText;
                        SearchableParamName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(FilterableDatum.Attributes["name"].Value.Replace("_", " ")).Replace(" ", string.Empty);

                        switch (SearchableType)
                        {
                            case "bool":
                            case "boolean":
                                bool BParsedValue;
                                // For each numeric or boolean type, a value that fails to parse
                                // adds no parameter, so that filter is simply left out of the
                                // query.
                                if (bool.TryParse(SearchableValue, out BParsedValue))
                                {
                                    Utils.Utilities.AttachParam(ACommand, SearchableParamName, BParsedValue, DbType.Boolean);
                                }
                                break;

                            case "bigint":
                                long LParsedValue;
                                if (long.TryParse(SearchableValue, out LParsedValue))
                                {
                                    Utils.Utilities.AttachParam(ACommand, SearchableParamName, LParsedValue, DbType.Int64);
                                }
                                break;
                            case "int":
                            case "mediumint":
                                int IParsedValue;
                                if (int.TryParse(SearchableValue, out IParsedValue))
                                {
                                    Utils.Utilities.AttachParam(ACommand, SearchableParamName, IParsedValue, DbType.Int32);
                                }
                                break;

                            case "smallint":
                            case "tinyint":
                                short ShortParsedValue;
                                if (short.TryParse(SearchableValue, out ShortParsedValue))
                                {
                                    Utils.Utilities.AttachParam(ACommand, SearchableParamName, ShortParsedValue, DbType.Int16);
                                }
                                break;

                            // All floating and fixed-point types are parsed and sent as decimal.
                            case "float":
                            case "double":
                            case "double precision":
                            case "real":
                            case "decimal":
                            case "numeric":
                                decimal DParsedValue;
                                if (decimal.TryParse(SearchableValue, out DParsedValue))
                                {
                                    Utils.Utilities.AttachParam(ACommand, SearchableParamName, DParsedValue, DbType.Decimal);
                                }
                                break;

                            case "date":
                            case "datetime":
                                // Acquire first datetime
                                DateTime BeginTimestamp = DateTime.MinValue;
                                // The begin value comes from the request. If that is empty, it
                                // comes from the memo of the matching date collection item, which
                                // for prefix "f_" and datum "created" is collection "f_created",
                                // item "f_created_begin". That collection must then exist in the
                                // template.
                                SearchableValue = ASearchAdapter.AcquireFilterValue(string.Format("{0}_begin", FilterableDatum.Attributes["name"].Value));
                                bool parsedBeginTimestamp = (!string.IsNullOrEmpty(SearchableValue) ? DateTime.TryParse(SearchableValue, out BeginTimestamp) : DateTime.TryParse(XmlTemplateDoc.SelectSingleNode(string.Format("/template/data/collections/collection[@id = '{0}{1}']/item[@value = '{0}{1}_begin']/memo", FilterNamespace, FilterableDatum.Attributes["name"].Value)).InnerText, out BeginTimestamp));

                                // Acquire second datetime
                                DateTime EndTimestamp = DateTime.MinValue;
                                SearchableValue = ASearchAdapter.AcquireFilterValue(string.Format("{0}_end", FilterableDatum.Attributes["name"].Value));
                                // The single & evaluates both sides, so the end value is always
                                // looked up and parsed. Both parses must succeed for any date
                                // parameter to be added.
                                if (parsedBeginTimestamp & (!string.IsNullOrEmpty(SearchableValue) ? DateTime.TryParse(SearchableValue, out EndTimestamp) : DateTime.TryParse(XmlTemplateDoc.SelectSingleNode(string.Format("/template/data/collections/collection[@id = '{0}{1}']/item[@value = '{0}{1}_end']/memo", FilterNamespace, FilterableDatum.Attributes["name"].Value)).InnerText, out EndTimestamp)))
                                {
                                    // Ensure a valid date range
                                    if (EndTimestamp < BeginTimestamp) EndTimestamp = BeginTimestamp;

                                    // Set begin timestamp custom time
                                    BeginTimestamp = BeginTimestamp.Date;
                                    // The begin is cut to midnight and sent as the name plus
                                    // "Begin", for example "CreatedBegin".
                                    Utils.Utilities.AttachParam(ACommand, string.Format("{0}Begin", SearchableParamName), BeginTimestamp, DbType.DateTime);

                                    // Set end timestamp custom time
                                    EndTimestamp = EndTimestamp.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                                    // The end is moved to 23:59:59 of its day, so the range covers
                                    // whole days. An end earlier than the begin was first raised
                                    // to the begin, giving a one-day range.
                                    Utils.Utilities.AttachParam(ACommand, string.Format("{0}End", SearchableParamName), EndTimestamp, DbType.DateTime);
                                }
                                break;

                            default:
                                // Any other type is sent as a string wrapped in percent signs for
                                // a substring match, so "ann" becomes "%ann%".
                                Utils.Utilities.AttachParam(ACommand, SearchableParamName, string.Format("%{0}%", SearchableValue), DbType.String);
                                break;
                        }
                    }
                }
            }
        }

        #endregion

        #region Collection-related methods

        /// <summary>
        /// Fetches the handler's XmlDocument and imports its root collection element into
        /// /template/data/collections, first removing any existing collection with the same id.
        /// Calling it again with the same id therefore replaces the collection instead of
        /// duplicating it.
        /// </summary>
        protected void AppendCollection(ICollectionHandler ACollection)
        {
            if (ACollection != null && XmlTemplateDoc != null)
            {
                XmlDocument CollectionDoc = ACollection.Acquire();
                XmlNode CollectionsNode = XmlTemplateDoc.SelectSingleNode("/template/data/collections");
                if (CollectionsNode != null && CollectionDoc != null)
                {
                    // "/collection" can match only the document element, so at most one collection
                    // is imported per call.
                    XmlNodeList CollectionNodes = CollectionDoc.SelectNodes("/collection");
                    if (CollectionNodes != null && CollectionNodes.Count > 0)
                    {
                        foreach (XmlNode CollectionNode in CollectionNodes)
                        {
                            DiscardIfCollectionExists(ref CollectionsNode, CollectionNode.Attributes["id"].Value);
                            CollectionsNode.AppendChild(XmlTemplateDoc.ImportNode(CollectionNode, true));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes every child collection of ParentNode whose id equals CollectionId; nothing
        /// happens when the parent has no children.
        /// </summary>
        private void DiscardIfCollectionExists(ref XmlNode ParentNode, string CollectionId)
        {
            if (ParentNode != null && ParentNode.HasChildNodes && XmlTemplateDoc != null)
            {
                XmlNodeList CollectionNodes = ParentNode.SelectNodes(string.Format("collection[@id = '{0}']", CollectionId));
                if (CollectionNodes != null && CollectionNodes.Count > 0)
                {
                    foreach (XmlNode CollectionNode in CollectionNodes)
                    {
                        ParentNode.RemoveChild(CollectionNode);
                    }
                }
            }
        }

        /// <summary>
        /// Indicates whether a particular collection exists.
        /// </summary>
        /// <param name="CollectionId">The encoded identifier for the target collection.</param>
        /// <returns>true if the collection exists; otherwise false.</returns>
        protected bool CollectionExists(string CollectionId)
        {
            return (XmlTemplateDoc != null && XmlTemplateDoc.SelectSingleNode(string.Format("/template/data/collections/collection[@id = '{0}']", CollectionId)) != null);
        }

        #endregion

        /// <summary>
        /// These helpers differ only in the appSettings key that names the target page; all of them
        /// build the URL in ManufactureUrl.
        /// </summary>
        protected string ManufactureInsertUrl(string Type, params object[] Identities)
        {
            return ManufactureUrl(ConfigurationManager.AppSettings["page.data.insert"], Type, Identities);
        }

        protected string ManufactureModifyUrl(string Type, params object[] Identities)
        {
            return ManufactureUrl(ConfigurationManager.AppSettings["page.data.modify"], Type, Identities);
        }

        protected string ManufactureDiscardUrl(string Type, params object[] Identities)
        {
            return ManufactureUrl(ConfigurationManager.AppSettings["page.data.discard"], Type, Identities);
        }

        protected string ManufactureListUrl(string Type, params object[] Identities)
        {
            return ManufactureUrl(ConfigurationManager.AppSettings["page.data.list"], Type, Identities);
        }

        protected string ManufactureReportUrl(string Type, params object[] Identities)
        {
            return ManufactureUrl(ConfigurationManager.AppSettings["page.data.report"], Type, Identities);
        }

        /// <summary>
        /// Joins prefix, page, encoded type and up to four encoded identities, using the configured
        /// parameter names. Identities are matched by position and null or empty ones are skipped,
        /// so (5, null, "x") adds the first and third identity parameters only, and any identities
        /// after the fourth are ignored.
        /// </summary>
        protected string ManufactureUrl(string Page, string Type, params object[] Identities)
        {
            // An empty page falls back to the page.data.modify setting.
            Page = (string.IsNullOrEmpty(Page) ? ConfigurationManager.AppSettings["page.data.modify"] : Page);
            // A given type is encoded here, while an empty one uses EncodedType, which is already
            // encoded and may be null.
            Type = (string.IsNullOrEmpty(Type) ? EncodedType : Utils.Utilities.Encode(Type));

            string Result = string.Format("{0}{1}?{2}={3}", SecureDocumentUrl, Page, TypeParamName, Type);
            if (Identities != null && Identities.Length > 0)
            {
                if (Identities.Length > 0 && Identities[0] != null && !string.IsNullOrEmpty(Identities[0].ToString()))
                    Result = string.Format("{0}&{1}={2}", Result, IdentityParamName, Utils.Utilities.Encode(Identities[0].ToString()));
                
                if (Identities.Length > 1 && Identities[1] != null && !string.IsNullOrEmpty(Identities[1].ToString()))
                    Result = string.Format("{0}&{1}={2}", Result, SecondIdentityParamName, Utils.Utilities.Encode(Identities[1].ToString()));
                
                if (Identities.Length > 2 && Identities[2] != null && !string.IsNullOrEmpty(Identities[2].ToString()))
                    Result = string.Format("{0}&{1}={2}", Result, ThirdIdentityParamName, Utils.Utilities.Encode(Identities[2].ToString()));
                
                if (Identities.Length > 3 && Identities[3] != null && !string.IsNullOrEmpty(Identities[3].ToString()))
                    Result = string.Format("{0}&{1}={2}", Result, FourthIdentityParamName, Utils.Utilities.Encode(Identities[3].ToString()));
            }
            return Result;
        }

        #region User-specific preference overloads

        /// <summary>
        /// Each preference wrapper returns false, or null for Acquire, when there is no preference
        /// handler; otherwise it passes the result of the handler straight through.
        /// </summary>
        protected bool AssignUserPreference(string Namespace, string Key, object Value)
        {
            if (APreferenceHandler == null) return false;
            return APreferenceHandler.Assign(Namespace, Key, Value);
        }

        protected object AcquireUserPreference(string Namespace, string Key)
        {
            if (APreferenceHandler == null) return null;
            return APreferenceHandler.Acquire(Namespace, Key);
        }

        protected bool DiscardUserPreference(string Namespace, string Key)
        {
            if (APreferenceHandler == null) return false;
            return APreferenceHandler.Discard(Namespace, Key);
        }

        protected bool ResetUserPreferences(string Namespace)
        {
            if (APreferenceHandler == null) return false;
            return APreferenceHandler.Reset(Namespace);
        }

        #endregion

        #endregion
    }
}
