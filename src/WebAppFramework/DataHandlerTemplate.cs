#region Using Directives

using System;
using System.Data;
using System.IO;
using System.Web;
using System.Text;
using System.Xml;
using System.Security;
using System.Security.Permissions;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.SessionState;
using System.Configuration;
using Zalneza.Common.Utils;
using Zalneza.Common.Database;
using Zalneza.Common.WebAppFramework.Transform;
using Zalneza.Common.WebAppFramework.Validate;
using Zalneza.Common.WebAppFramework.Collection;
using Zalneza.Common.Persistence;

#endregion

namespace Zalneza.Common.WebAppFramework
{
    /// <summary>
    /// DataHandlerTemplate is an abstract base class that provides a mechanism by which
    /// derived classes can easily read, write and validate XML data based templates. Such
    /// xml based templates define the form that data collected from web forms takes and
    /// how it is rendered on a graphical interface.
    /// </summary>
    public abstract class DataHandlerTemplate : IDataHandler
    {
        #region Public and Protected Members

        /// <summary>
        /// Populate allows derived classes to populate XML data contained within "templates" derived from the abstract
        /// class DataHandlerTemplate. The posted data should come from a web form (.aspx page) and will have the form of 
        /// name, value pairs. 
        /// </summary>
        /// <param name="PostData">The http post data containing the required information necessary to Populate the templated
        /// XML data.</param>
        protected abstract void Populate(NameValueCollection PostData);

        // Values that uniquely identify the stored entity.
        protected string Identity;
        protected string SecondIdentity;
        protected string ThirdIdentity;
        protected string FourthIdentity;

        // Type indicates the specific type of entity being acted upon.
        protected string Type;
        protected string EncodedType;

        // Language to use when processing the template and interacting with the end-user. Default is "EN" = English.
        protected string LanguageCode;

        // The url of our secure document directory.
        protected string SecureDocumentUrl;

        // Name of Type literal field.
        protected string TypeParamName;

        // Name of the object Identity literal field.
        protected string IdentityParamName;

        // Name of the object's Second Identity literal field.
        protected string SecondIdentityParamName;

        // Name of the object's Third Identity literal field.
        protected string ThirdIdentityParamName;

        // Name of the object's Fourth Identity literal field.
        protected string FourthIdentityParamName;

        // Active IDbConnection to underlying Data Store
        protected IDbConnection ADataView; 

        #endregion
        #region Private Members

        // The underlying ActionJournal that is responsible for journalizing modifications made
        // to the stored template.
        private IActionJournal AnActionJournal;

        // The underlying RecentJournal that is responsible for journalizing modifications made
        // to the stored template.
        private IRecentJournal ARecentJournal;

        // The underlying SecurityHandler that is responsible for determining end-user's access to operations.
        private ISecurityHandler ASecurityHandler;

        // The underlying PreferenceHandler that is responsible for allowing access to end-user preferences.
        private IPreferenceHandler APreferenceHandler;

        // Active ICacheProvider to underlying Persistent Data Cache
        protected ICacheProvider ACacheProvider;

        // The name of the cached template once rendered.
        private string CacheName;
        
        // POST data indicates that form data has been submitted (POST) and cache should be ignored.
        protected bool PostExists;

        // Whether currently authenticated user is in the Administrator user-group or not.
        protected bool IsAdminUser;

        // URL of the Current page
        private string CurrentPage;

        // URL of the page to transfer control after completion of the some action.
        protected string Redirect;

        // Active HTTP Request
        protected HttpRequest Request;

        // Active HTTP Response
        protected HttpResponse Response;

        // Active HTTP Session
        protected HttpSessionState Session;

        // Provides access to the XML representation of the template.
        private XmlDocument XmlTemplateDoc;

        // Provides access to the Template file.
        private string TemplatePath;

        #endregion
        #region Constructor

        /// <summary>
        /// The parameterless constructor...
        /// </summary>
        public DataHandlerTemplate()
            : base()
        {
            this.Initialize();
        }

        #endregion
        #region Private and Protected Members

        /// <summary>
        /// Dispose will write the XML document representing the underlying template to persistent
        /// storage (so it can be accessed in subsequent requests).
        /// </summary>
        public virtual void Dispose()
        {
            // Close our data view...
            this.CloseDataView();

            // Attempt to persist our xml template...
            if (!PostExists)
            {
                if (ACacheProvider != null)
                {
                    if (XmlTemplateDoc != null)
                    {
                        ACacheProvider.Write(CacheName, XmlTemplateDoc.InnerXml);
                    }
                }
            }

            // Close the user preferences handler, if exists.
            if (APreferenceHandler != null)
            {
                APreferenceHandler.Dispose();
            }
        }

        /// <summary>
        /// Initialize all required processing members. This methods loads the xml template either
        /// from a serialized format found in the session cache or a pre-defined directory path defined
        /// in the application's web.config. Populate() is called when there is POST data available
        /// or no identity is given; otherwise the cached template is discarded.
        /// </summary>
        private void Initialize()
        {
            // Get our request and response handles and session...
            try
            {
                this.Request = HttpContext.Current.ApplicationInstance.Request;
                this.Response = HttpContext.Current.ApplicationInstance.Response;
                this.Session = HttpContext.Current.ApplicationInstance.Session;
            }
            catch (HttpException)
            {
                throw new HttpException("Problem initializing the DataHandlerTemplate class. Unable to access the http request and/or session object from the current http context.");
            }

            // Set default values for positional identifiers and their literal name form.
            this.SecureDocumentUrl = ConfigurationManager.AppSettings["document.url.secure"] != null ? ConfigurationManager.AppSettings["document.url.secure"] : string.Empty;
            this.IdentityParamName = ConfigurationManager.AppSettings["request.params.identity"] != null ? ConfigurationManager.AppSettings["request.params.identity"] : string.Empty;
            this.SecondIdentityParamName = ConfigurationManager.AppSettings["request.params.secondidentity"] != null ? ConfigurationManager.AppSettings["request.params.secondidentity"] : string.Empty;
            this.ThirdIdentityParamName = ConfigurationManager.AppSettings["request.params.thirdidentity"] != null ? ConfigurationManager.AppSettings["request.params.thirdidentity"] : string.Empty;
            this.FourthIdentityParamName = ConfigurationManager.AppSettings["request.params.fourthidentity"] != null ? ConfigurationManager.AppSettings["request.params.fourthidentity"] : string.Empty;
            this.TypeParamName = ConfigurationManager.AppSettings["request.params.type"] != null ? ConfigurationManager.AppSettings["request.params.type"] : string.Empty;

            // Acquire the Unique Identity of the Object...
            this.Identity = this.Request[this.IdentityParamName] != null ? Utilities.Decode(this.Request[this.IdentityParamName]) : null;
            this.SecondIdentity = this.Request[this.SecondIdentityParamName] != null ? Utilities.Decode(this.Request[this.SecondIdentityParamName]) : null;
            this.ThirdIdentity = this.Request[this.ThirdIdentityParamName] != null ? Utilities.Decode(this.Request[this.ThirdIdentityParamName]) : null;
            this.FourthIdentity = this.Request[this.FourthIdentityParamName] != null ? Utilities.Decode(this.Request[this.FourthIdentityParamName]) : null;

            // Acquire the type of object being considered...
            this.Type = this.Request[this.TypeParamName] != null ? Utilities.Decode(this.Request[this.TypeParamName]) : string.Empty;
            this.EncodedType = !string.IsNullOrEmpty(this.Type) ? Utilities.Encode(this.Type) : null;

            // Acquire cached template data...
            this.CacheName = string.Format("{0}.{1}.cache", this.Session.SessionID, this.GetType().Name);

            // Indicate whether POST data exists...
            this.PostExists = Request.Form != null && Request.Form.HasKeys();

            // Indicate if currently authenticated user is an administrator...
            if (this.Session != null && this.Session[ConfigurationManager.AppSettings["session.admin.store"]] != null)
            {
                bool.TryParse(Session[ConfigurationManager.AppSettings["session.admin.store"]].ToString(), out this.IsAdminUser);
            }

            // Pull default language code for template...
            this.LanguageCode = ConfigurationManager.AppSettings["templates.default.language"] != null ? ConfigurationManager.AppSettings["templates.default.language"] : "EN";

            // Pull current page url and sanitize it of potentially harmful characters.
            this.CurrentPage = WebUtilities.SanitizeURL(this.Request.Url.AbsoluteUri);

            // Pull the url to redirect to, once processing completes...
            this.Redirect = Request.QueryString[ConfigurationManager.AppSettings["request.params.redirect"]] != null ? Utilities.Decode(Request.QueryString[ConfigurationManager.AppSettings["request.params.redirect"]]) : (Request.Form[ConfigurationManager.AppSettings["request.params.redirect"]] != null ? Utilities.Decode(Request.Form[ConfigurationManager.AppSettings["request.params.redirect"]]) : (Request.UrlReferrer != null) ? Request.UrlReferrer.AbsoluteUri : ConfigurationManager.AppSettings["page.user.index"] ?? "index.aspx");

            // Open our Data View...
            this.OpenDataView();

            // Obtain cache provider if possible...
            this.ACacheProvider = CacheProviderFactory.DefaultInstance().AcquireCacheProvider(null);

            // Obtain action journal if possible...
            this.AnActionJournal = ActionJournalFactory.DefaultInstance().AcquireActionJournal(null, ADataView);

            // Obtain recent journal if possible...
            this.ARecentJournal = RecentJournalFactory.DefaultInstance().AcquireRecentJournal(null, ADataView);

            // Obtain security handler if possible...
            this.ASecurityHandler = SecurityHandlerFactory.DefaultInstance().AcquireSecurityHandler(null, ADataView);

            // Obtain preference handler if possible...
            this.APreferenceHandler = PreferenceHandlerFactory.DefaultInstance().AcquirePreferenceHandler(null, ADataView);

            // Acquire our template either from cache or from template file; on failure no caller gets
            // this object to dispose, so the data view opened above is closed here...
            try
            {
                this.AcquireTemplate();
            }
            catch
            {
                this.CloseDataView();
                throw;
            }

            // Derive the encoded type and encoded-data-type values.
            this.DeriveEncodedType();

            // Resolve which actions are permissible to the currently authenticated user.
            this.ResolvePermissibleActivities();

            // Resolve which actions are required to identify the unit...
            this.ApplyActivityMetaData();

            // If POST data exists (or no identity is given), then Populate.
            if (this.PostExists || string.IsNullOrEmpty(Identity))
            {
                this.Populate(Request.Form);
            }
            else
            {
                // Clear the cache...
                if (this.ACacheProvider != null)
                {
                    this.ACacheProvider.Discard(CacheName);
                }
            }
        }

        /// <summary>
        /// Open the underlying database query session.
        /// </summary>
        private void OpenDataView()
        {
            // Open an IDbConnection for future queries...
            if (ADataView == null)
            {
                this.ADataView = DbConnectionFactory.DefaultInstance().AcquireDbConnection();
            }
        }

        /// <summary>
        /// Close the underlying data query session.
        /// </summary>
        private void CloseDataView()
        {
            // Attempt to close our data session...
            if (ADataView != null)
            {
                ADataView.Dispose();
                ADataView = null;
            }
        }

        /// <summary>
        /// Is responsible for acquiring the xml template to work with from either the cache or 
        /// from the designated template location.
        /// </summary>
        private void AcquireTemplate()
        {
            // Create XmlDocument instance...
            XmlTemplateDoc = new XmlDocument();
            XmlTemplateDoc.XmlResolver = null;

            // Check POST and session cache...
            if (this.PostExists && ACacheProvider != null && !ACacheProvider.HasExpired(CacheName, CachePeriods.LONG_CACHE_PERIOD))
            {
                try
                {
                    // Load the cached template...
                    XmlTemplateDoc.LoadXml(ACacheProvider.Read(CacheName).ToString());
                }
                catch (Exception exp)
                {
                    throw new Exception(string.Format("Unable to acquire the cached template file ({0}): {1}", CacheName, exp.Message));
                }
            }
            else if (ConfigurationManager.AppSettings["templates.path.default"] != null && ConfigurationManager.AppSettings["templates.default.suffix"] != null)
            {
                // Set the path to the template...
                TemplatePath = string.Format("{0}{1}{2}", ConfigurationManager.AppSettings["templates.path.default"],
                    this.GetType().Name.ToLower(),
                    ConfigurationManager.AppSettings["templates.default.suffix"]);

                // Ensure Readable...
                FileIOPermission filePermissionRead = new FileIOPermission(FileIOPermissionAccess.Read, TemplatePath);

                // Ensure Writable...
                FileIOPermission filePermissionWrite = new FileIOPermission(FileIOPermissionAccess.Write, TemplatePath);

                // Check the template file exists and is both readable and writable...
                if (File.Exists(TemplatePath) && SecurityManager.IsGranted(filePermissionRead) && SecurityManager.IsGranted(filePermissionWrite))
                {
                    try
                    {
                        // Load the template...
                        XmlTemplateDoc.Load(TemplatePath);
                    }
                    catch (Exception exp)
                    {
                        throw new Exception(string.Format("Unable to acquire the template file ({0}): {1}", TemplatePath, exp.Message));
                    }
                }
                else
                {
                    throw new Exception(string.Format("Template file ({0}) not found or is not both readable and writable.", TemplatePath));
                }
            }
            else
            {
                throw new Exception("Configuration constants templates.path.default and/or templates.default.suffix not found in web.config file.");
            }
        }

        /// <summary>
        /// Based on the template's datum/@name, derive the encoded name and end up inserting it the template as datum/@encoded-name.
        /// </summary>
        private void DeriveEncodedType()
        {
            // Validate...
            if (this.XmlTemplateDoc != null)
            {
                // Select the encoded data type node...
                XmlNode encodedTypeNode = XmlTemplateDoc.SelectSingleNode(@"/template/meta-info/encoded-type");

                if (encodedTypeNode != null)
                {
                    // Derive and assign the encoded data type...
                    encodedTypeNode.InnerText = Utilities.Encode(XmlTemplateDoc.SelectSingleNode(@"/template/meta-info/type").InnerText);
                }

                // Retrieve all columnable datum nodes...
                XmlNodeList datumNodeList = XmlTemplateDoc.SelectNodes(@"/template/data/datum[@columnable = 'true']");

                if (datumNodeList != null && datumNodeList.Count > 0)
                {
                    foreach (XmlNode datumNode in datumNodeList)
                    {
                        // Derive and assign...
                        datumNode.Attributes[@"encoded-name"].Value = Utilities.Encode(datumNode.Attributes[@"name"].Value);
                    }
                }
            }
        }

        /// <summary>
        /// Responsible for determining the activities are permissible or not...
        /// </summary>
        private void ResolvePermissibleActivities()
        {
            // Validate...
            if (this.XmlTemplateDoc != null && this.ASecurityHandler != null)
            {
                // Acquire module name...
                string module = XmlTemplateDoc.SelectSingleNode(@"/template/meta-info/module").InnerText;

                // Select the activities...
                XmlNodeList activityNodeList = XmlTemplateDoc.SelectNodes(@"/template/activities/activity");

                if (activityNodeList != null && activityNodeList.Count > 0)
                {
                    // Key to security system...
                    string permissionKey = string.Empty;

                    foreach (XmlNode activity in activityNodeList)
                    {
                        // Acquire activity key...
                        permissionKey = activity.Attributes[@"key"].Value;

                        // Check if the : token is present...
                        permissionKey = permissionKey.IndexOf(':') >= 0 ? permissionKey : string.Format("{0}:{1}", module, permissionKey);

                        // Determine if the currently logged in user (if any) has permission to perform the action...
                        activity.Attributes[@"permissible"].Value = IsAuthorized(permissionKey).ToString().ToLower();
                    }
                }
            }
        }

        /// <summary>
        /// Applies template derived meta-data imperative to the processing of page instructions...
        /// </summary>
        private void ApplyActivityMetaData()
        {
            // Validate...
            if (this.XmlTemplateDoc != null)
            {
                // Select the activities node...
                XmlNode activitiesNode = XmlTemplateDoc.SelectSingleNode(@"/template/activities");

                if (activitiesNode != null)
                {
                    // Apply the call-back...
                    activitiesNode.Attributes[@"call-back"].Value = this.CurrentPage;

                    // Apply the redirect...
                    activitiesNode.Attributes[@"redirect"].Value = Utilities.Encode(this.Redirect);

                    // Select all activity nodes with a data-type and whose encoded data type attribute is empty...
                    XmlNodeList activityNodeList = activitiesNode.SelectNodes(@"activity[(@viewable = 'true') and (@data-type != '') and (@encoded-data-type = '')]");

                    if (activityNodeList != null && activityNodeList.Count > 0)
                    {
                        foreach (XmlNode activityNode in activityNodeList)
                        {
                            // Apply the encoded-data-type...
                            activityNode.Attributes[@"encoded-data-type"].Value = Utilities.Encode(activityNode.Attributes[@"data-type"].Value);
                        }
                    }
                }
            }
        }

        #endregion
        #region Template Controls

        /// <summary>
        /// Assigns a value to a template datum...
        /// </summary>
        /// <param name="DatumName">@name attribute of datum node.</param>
        /// <param name="DatumValue">value to assign to datum.</param>
        protected void AssignTemplateValue(string DatumName, object DatumValue)
        {
            // Grab the datum node based on name...
            XmlNode datumNode = AcquireDatumNode(DatumName);

            // Validate...
            if (datumNode != null)
            {
                // Acquire the value node within the datum node...
                XmlNode datumValueNode = datumNode.SelectSingleNode(@"meta-info/value");

                // Swap the values with the previous-value and value in the template's datum node...
                datumNode.SelectSingleNode(@"meta-info/previous-value").InnerText = datumValueNode.InnerText;

                // Now assign the new value to the template's datum node value node...
                datumValueNode.InnerText = DatumValue != null ? DatumValue.ToString() : string.Empty;
            }
            else
            {
                throw new ArgumentException(string.Format("Datum Node with name {0} could not be acquired.", DatumName));
            }
        }

        /// <summary>
        /// Assigns the value to the specified identity within the template.
        /// </summary>
        /// <param name="IdentityName">The identity name (datum name) whose identifier is to be modified.</param>
        /// <param name="IdentityValue">The value to modify the identity's idenfitier to.</param>
        protected void AssignActivityIdentity(string IdentityName, object IdentityValue)
        {
            // Validate....
            if (!string.IsNullOrEmpty(IdentityName) && IdentityValue != null && XmlTemplateDoc != null)
            {
                XmlNodeList identityNodeList = XmlTemplateDoc.SelectNodes(string.Format("/template/activities/activity/identities/identity[@id = '{0}']", IdentityName));

                if (identityNodeList != null && identityNodeList.Count > 0)
                {
                    foreach (XmlNode identityNode in identityNodeList)
                    {
                        // Apply the identity...
                        identityNode.Attributes[@"datum"].Value = Utilities.Encode(IdentityValue.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Assigns the subtitle that appears under the main heading...
        /// </summary>
        protected void AssignSubtitle(string SubTitle)
        {
            if (XmlTemplateDoc != null)
            {
                // Select subtitle node for language...
                XmlNode subTitleNode = XmlTemplateDoc.SelectSingleNode(string.Format("/template/meta-info/subtitle[lang('{0}')]", LanguageCode));

                // Apply subtitle...
                subTitleNode.InnerText = SubTitle != null ? SubTitle : string.Empty; 
            }
        }

        /// <summary>
        /// Assigns the name of the current activity...
        /// </summary>
        protected void AssignCurrentActivity(string CurrentActivity)
        {
            if (XmlTemplateDoc != null)
            {
                // Select the activities node...
                XmlNode activitiesNode = XmlTemplateDoc.SelectSingleNode(@"/template/activities");

                if (activitiesNode != null)
                {
                    // Apply the current activity...
                    activitiesNode.Attributes[@"current-activity"].Value = CurrentActivity != null ? CurrentActivity : string.Empty;
                }
            }
        }

        /// <summary>
        /// Assigns the activities call-back url...
        /// </summary>
        protected void AssignActivityCallBack(string ActivityCallBack)
        {
            if (XmlTemplateDoc != null)
            {
                // Select the activities node...
                XmlNode activitiesNode = XmlTemplateDoc.SelectSingleNode(@"/template/activities");

                if (activitiesNode != null)
                {
                    // Apply the call-back...
                    activitiesNode.Attributes[@"call-back"].Value = ActivityCallBack != null ? ActivityCallBack : string.Empty;
                }
            }
        }

        /// <summary>
        /// Selects all template activity nodes that are 'modify' or 'insert' types and disables, enables them based on the incoming
        /// state...
        /// </summary>
        /// <param name="Enable">bool - true = enable - make visible, false = disable - make invisible.</param>
        protected void EnableOrDenyAddEditActivities(bool Enable)
        {
            if(XmlTemplateDoc != null)
            {
                // Select activities node...
                XmlNode activitiesNode = XmlTemplateDoc.SelectSingleNode(@"/template/activities");

                if(activitiesNode != null)
                {
                    // Subset of activities that are modify/insert type with no data types attached...
                    XmlNodeList activityNodeList = activitiesNode.SelectNodes(@"activity[((@type = 'modify') or (@type = 'insert')) and @data-type = '']");

                    if(activityNodeList != null && activityNodeList.Count > 0)
                    {
                         // Enable/disable viewablity...
                        foreach (XmlNode activityNode in activityNodeList)
                        {
                            // Apply permission change...
                            activityNode.Attributes[@"permissible"].Value = Enable.ToString().ToLower();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Allow activity permissibility to be applied by activity key...
        /// </summary>
        protected void EnableOrDenyActivity(string Key, bool Enable)
        {
            // Validate...
            if (XmlTemplateDoc != null)
            {
                if (!string.IsNullOrEmpty(Key))
                {
                    // Retrieve target activity node...
                    XmlNode activityNode = XmlTemplateDoc.SelectSingleNode(string.Format(@"/template/activities/activity[@key = '{0}']", Key));

                    // Validate...
                    if ( activityNode != null)
                    {
                        // Apply permission change...
                        activityNode.Attributes[@"permissible"].Value = Enable.ToString().ToLower();
                    }
                }
                else
                {
                    throw new ArgumentException("Key cannot be null or empty.");
                }
            }
        }

        /// <summary>
        /// Applies inline styles to input via manipulation of the template at runtime....
        /// Use this when changing the inline-css class...
        /// </summary>
        protected void ApplyInputInlineStyle(string DatumName, string InlineStyle)
        {
            if (!string.IsNullOrEmpty(DatumName))
            {
                // Grab the datum node based on name...
                XmlNode datumNode = AcquireDatumNode(DatumName);

                // Validate...
                if (datumNode != null)
                {
                    // Acquire the display input node within the datum node...
                    XmlNode datumDisplayInputNode = datumNode.SelectSingleNode(@"display/input");

                    // Validate...
                    if (datumDisplayInputNode != null)
                    {
                        // Now assign the new inline style...
                        datumDisplayInputNode.Attributes[@"inline-style"].Value = InlineStyle != null ? InlineStyle : string.Empty; ;
                    }
                }
                else
                {
                    throw new ArgumentException(string.Format("Datum Node with name {0} could not be acquired.", DatumName));
                }
            }
            else
            {
                throw new ArgumentException(string.Format("DatumName cannot be empty or null."));
            }
        }

        /// <summary>
        /// Applies inline styles to output via manipulation of the template at runtime....
        /// Use this when changing the inline-css class...
        /// </summary>
        protected void ApplyOutputInlineStyle(string DatumName, string InlineStyle)
        {
            if (!string.IsNullOrEmpty(DatumName))
            {
                // Grab the datum node based on name...
                XmlNode datumNode = AcquireDatumNode(DatumName);

                // Validate...
                if (datumNode != null)
                {
                    // Acquire the display output node within the datum node...
                    XmlNode datumDisplayOutputNode = datumNode.SelectSingleNode(@"display/output");

                    // Validate...
                    if (datumDisplayOutputNode != null)
                    {
                        // Now assign the new inline style...
                        datumDisplayOutputNode.Attributes[@"inline-style"].Value = InlineStyle != null ? InlineStyle : string.Empty;
                    }
                }
                else
                {
                    throw new ArgumentException(string.Format("Datum Node with name {0} could not be acquired.", DatumName));
                }
            }
            else
            {
                throw new ArgumentException(string.Format("DatumName cannot be empty or null."));
            }
        }

        /// <summary>
        /// Modifies a template datum (input) display type so that the input is no longer displayable (sets type to none)...
        /// </summary>
        /// <param name="DatumName">@name attribute of datum node.</param>
        protected void ModifyInputDisplayType(string DatumName)
        {
            ModifyInputDisplayType(DatumName, "none");
        }

        /// <summary>
        /// Modifies a template datum (input) display type...
        /// </summary>
        /// <param name="DatumName">@name attribute of datum node.</param>
        /// <param name="DisplayType">The new display type.</param>
        protected void ModifyInputDisplayType(string DatumName, string DisplayType)
        {
            if (!string.IsNullOrEmpty(DatumName))
            {
                // Grab the datum node based on name...
                XmlNode datumNode = AcquireDatumNode(DatumName);

                // Validate...
                if (datumNode != null)
                {
                    // Acquire the display input node within the datum node...
                    XmlNode datumDisplayInputNode = datumNode.SelectSingleNode(@"display/input");

                    // Validate...
                    if (datumDisplayInputNode != null)
                    {
                        // Now assign the new input display type...
                        datumDisplayInputNode.Attributes.GetNamedItem("type").Value = DisplayType != null ? DisplayType : string.Empty;
                    }
                }
                else
                {
                    throw new ArgumentException(string.Format("Datum Node with name {0} could not be acquired.", DatumName));
                }
            }
            else
            {
                throw new ArgumentException(string.Format("DatumName cannot be empty or null."));
            }
        }

        /// <summary>
        /// Modifies a template datum (output) display type so that the output is no longer displayable (set type to none)...
        /// </summary>
        /// <param name="DatumName">@name attribute of datum node.</param>
        protected void ModifyOutputDisplayType(string DatumName)
        {
            ModifyOutputDisplayType(DatumName, "none");
        }

        /// <summary>
        /// Modifies a template datum (output) display type...
        /// </summary>
        /// <param name="DatumName">@name attribute of datum node.</param>
        /// <param name="DisplayType">The new display type.</param>
        protected void ModifyOutputDisplayType(string DatumName, string DisplayType)
        {
            if (!string.IsNullOrEmpty(DatumName))
            {
                // Grab the datum node based on name...
                XmlNode datumNode = AcquireDatumNode(DatumName);

                // Validate...
                if (datumNode != null)
                {
                    // Acquire the display output node within the datum node...
                    XmlNode datumDisplayOutputNode = datumNode.SelectSingleNode(@"display/output");

                    // Validate...
                    if (datumDisplayOutputNode != null)
                    {
                        // Now assign the new output display type...
                        datumDisplayOutputNode.Attributes.GetNamedItem("type").Value = DisplayType != null ? DisplayType : string.Empty;

                        // If the the new display type is not 'none' then, the columnable attribute is left as it was. If the new
                        // display type is 'none' then columnable is forced to 'false'. The rationale
                        // is that if the column is not being shown then it by definition is not columnable.
                        datumNode.Attributes.GetNamedItem("columnable").Value = DisplayType != null && DisplayType.ToLower() != "none" ? datumNode.Attributes["columnable"].Value : bool.FalseString.ToLower();
                    }
                }
                else
                {
                    throw new ArgumentException(string.Format("Datum Node with name {0} could not be acquired.", DatumName));
                }
            }
            else
            {
                throw new ArgumentException(string.Format("DatumName cannot be empty or null."));
            }
        }

        /// <summary>
        /// Modifies a template datum (input) required characteristic...
        /// </summary>
        /// <param name="DatumName">@name attribute of datum node.</param>
        /// <param name="IsRequired">Whether the datum value should be required or not...</param>
        protected void ModifyValueRequired(string DatumName, bool IsRequired)
        {
            if (!string.IsNullOrEmpty(DatumName))
            {
                // Grab the datum node based on name...
                XmlNode datumNode = AcquireDatumNode(DatumName);

                // Validate...
                if (datumNode != null)
                {
                    // Acquire the validation node within the datum node...
                    XmlNode datumValidationNode = datumNode.SelectSingleNode(@"validation");

                    // Validate...
                    if (datumValidationNode != null)
                    {
                        // Now assign the new required flag...
                        datumValidationNode.Attributes[@"required"].Value = IsRequired.ToString().ToLower();
                    }
                }
                else
                {
                    throw new ArgumentException(string.Format("Datum Node with name {0} could not be acquired.", DatumName));
                }
            }
            else
            {
                throw new ArgumentException(string.Format("DatumName cannot be empty or null."));
            }
        }

        /// <summary>
        /// Modifies a template datum label...
        /// </summary>
        /// <param name="DatumName">@name attribute of datum node.</param>
        /// <param name="ALabel">The new label.</param>
        protected void ModifyInputLabel(string DatumName, string ALabel)
        {
            if (!string.IsNullOrEmpty(DatumName))
            {
                // Grab the datum node based on name...
                XmlNode datumNode = AcquireDatumNode(DatumName);

                // Validate...
                if (datumNode != null)
                {
                    // Acquire the label memo node within the datum node...
                    XmlNode datumLabelNode = datumNode.SelectSingleNode(string.Format(@"display/label/memo[lang('{0}')]", LanguageCode));

                    // Validate...
                    if (datumLabelNode != null)
                    {
                        // Now assign the new label...
                        datumLabelNode.InnerText = ALabel;
                    }
                }
                else
                {
                    throw new ArgumentException(string.Format("Datum Node with name {0} could not be acquired.", DatumName));
                }
            }
            else
            {
                throw new ArgumentException(string.Format("DatumName cannot be empty or null."));
            }
        }

        /// <summary>
        /// Helper function...
        /// </summary>
        /// <param name="DatumName">Datum name whose value is being requested.</param>
        /// <returns>XmlNode or null.</returns>
        private XmlNode AcquireDatumNode(string DatumName)
        {
            XmlNode datumNode = null;

            if (XmlTemplateDoc != null && !string.IsNullOrEmpty(DatumName))
            {
                datumNode = XmlTemplateDoc.SelectSingleNode(string.Format("/template/data/datum[@name = '{0}']", DatumName));
            }

            return datumNode;
        }

        #endregion
        #region Journaling And Notifications

        /// <summary>
        /// Appends an item to the list of affected.
        /// </summary>
        /// <param name="FieldName">The name of the affected field.</param>
        /// <param name="Value">The value of the item...</param>
        /// <param name="Type">The type of the underlying field being appended.</param>
        protected void AppendAffectedItem(string FieldName, object Value, DbType Type)
        {
            if (AnActionJournal != null)
            {
                // Append affected item...
                AnActionJournal.AppendAffectedItem(FieldName, Value, Type);
            }
        }

        /// <summary>
        /// Assign an undoable operation.
        /// </summary>
        /// <param name="Narrative">The story that accompanies this undoable.</param>
        /// <param name="Instructions">The instructions required to undo the operation.</param>
        public void AssignUndoable(string Narrative, List<string> Instructions)
        {
            if (AnActionJournal != null)
            {
                // Assign undoable...
                AnActionJournal.AssignUndoable(Narrative, Instructions);
            }
        }

        /// <summary>
        /// Post a notification entry in the action trail with default severity Informational...
        /// </summary>
        /// <param name="ActionId">String - describes the type action taken.</param>
        /// <param name="Narrative">The context under which the action took place.</param>
        protected void PostEntry(string ActionId, string Narrative)
        {
            this.PostEntry(ActionId, Narrative, Severity.Informational);
        }


        /// <summary>
        /// Post a notification entry in the action trail...
        /// </summary>
        /// <param name="ActionId">String - describes the type action taken.</param>
        /// <param name="Narrative">The context under which the action took place.</param>
        /// <param name="EntrySeverity">The severity of the underlying entry...</param>
        protected void PostEntry(string ActionId, string Narrative, Severity EntrySeverity)
        {
            if (AnActionJournal != null)
            {
                try
                {
                    // Post entry...
                    AnActionJournal.PostEntry(ActionId, Narrative, EntrySeverity);
                }
                catch (Exception)
                { 
                }
            }
        }

        /// <summary>
        /// Post an entry in the recent journal...
        /// </summary>
        protected void PostRecent()
        {
            // Validate...
            string narrative = this.ToString();

            if (ARecentJournal != null && XmlTemplateDoc != null && !string.IsNullOrEmpty(narrative))
            {
                // Pull the module name from the xml template...
                string module = XmlTemplateDoc.SelectSingleNode(@"/template/meta-info/module").InnerText;

                // Pull the type name from the xml template...
                string type = XmlTemplateDoc.SelectSingleNode(@"/template/meta-info/type").InnerText;

                try
                {
                    // Add recent post...
                    ARecentJournal.PostRecent(module, narrative, type, this.Request.FilePath, Identity, SecondIdentity, ThirdIdentity, FourthIdentity);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Discard a recent journalized post...
        /// </summary>
        protected void DiscardRecent()
        {
            if (ARecentJournal != null && XmlTemplateDoc != null)
            {
                // Pull the module name from the xml template...
                string module = XmlTemplateDoc.SelectSingleNode(@"/template/meta-info/module").InnerText;

                // Pull the type name from the xml template...
                string type = XmlTemplateDoc.SelectSingleNode(@"/template/meta-info/type").InnerText;

                try
                {
                    // Discard recent post...
                    ARecentJournal.DiscardRecent(module, type, Identity, SecondIdentity, ThirdIdentity, FourthIdentity);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion
        #region Security

        /// <summary>
        /// Determine if the currently authenticated user is authorized to perform the requested action...
        /// </summary>
        /// <param name="RequestedAction">The requested user action in the form string:string - e.g. "global:{CurrentModule}"</param>
        /// <returns>bool - true = authorized, false = not</returns>
        protected bool IsAuthorized(string RequestedAction)
        { 
            return this.ASecurityHandler != null ? ASecurityHandler.IsAuthorized(RequestedAction) : false;
        }

        #endregion
        #region ITemplate Members

        /// <summary>
        /// Serialize a template unit based on the template's identity keys...
        /// </summary>
        /// <returns>bool true = success, false failed.</returns>
        public virtual bool Pack()
        {
            return false;
        }

        /// <summary>
        /// UnPack a serialized template and assign to underlying template.
        /// </summary>
        /// <returns>bool true = success, false failed.</returns>
        public virtual bool UnPack()
        {
            return false;
        }

        /// <summary>
        /// UnPack an object based on its Identity keys (Identity, SecondIdentity, ThirdIdentity, FourthIdentity)
        /// </summary>
        /// <returns>bool true = success, false failed.</returns>
        public virtual bool UnPack(params object[] Identities)
        {
            if (Identities != null && Identities.Length > 0)
            {
                // Assign underlying identities...
                if (Identities[0] != null)
                {
                    this.Identity = Identities[0].ToString();
                }

                if (Identities.Length > 1 && Identities[1] != null)
                {
                    this.SecondIdentity = Identities[1].ToString();
                }

                if (Identities.Length > 2 && Identities[2] != null)
                {
                    this.ThirdIdentity = Identities[2].ToString();
                }

                if (Identities.Length > 3 && Identities[3] != null)
                {
                    this.FourthIdentity = Identities[3].ToString();
                }

                // Call UnPack...
                return this.UnPack();
            }

            return false;
        }

        /// <summary>
        /// Purge a template from the underlying storage mediate. This method effectively deletes object.
        /// </summary>
        /// <returns>bool true = success, false failed.</returns>
        public virtual bool Discard()
        {
            return false;
        }

        #endregion
        #region IRenderable Members

        /// <summary>
        /// Render the contents of this object as an HTML fragment (Unit). This method will render the unit
        /// </summary>
        /// <returns>string - representing an HTML fragment (Unit).</returns>
        public virtual string Render()
        {
            return string.Empty;
        }

        /// <summary>
        /// Render the contents of a Template derived class unit(s) using the supplied transformer...
        /// </summary>
        /// <param name="ATransformer">Transformer to apply...</param>
        /// <returns>string - the rendered output.</returns>
        public virtual string Render(ITransform ATransformer)
        {
            return this.Transform(ATransformer);
        }

        /// <summary>
        /// Transform an xml document using the supplied transformer...
        /// </summary>
        /// <param name="ATransformer"></param>
        /// <returns></returns>
        protected string Transform(ITransform ATransformer)
        {
            if( ATransformer != null && XmlTemplateDoc != null ) 
            {
                // Check for Security Transformer...
                if (ATransformer.IsSecurityBased()) 
                {
                    return ASecurityHandler != null ? ASecurityHandler.Render(ATransformer) : string.Empty;
                } 

                // Return...
                return ATransformer.Transform(XmlTemplateDoc);
            }

            return string.Empty;
        }

        /// <summary>
        /// Acquire the templated HTML head section...
        /// </summary>
        /// <returns>String - the HTML...</returns>
        public string AcquireHTMLHead()
        {
            return this.AcquireHTMLHead(new HTMLHeadTransformer());
        }

        /// <summary>
        /// Acquire a customized templated HTML head section...
        /// </summary>
        /// <param name="ATransformer">Transformer to apply...</param>
        /// <returns>String - the HTML...</returns>
        public string AcquireHTMLHead(ITransform ATransformer)
        {
            if (ATransformer == null)
            {
                return string.Empty;
            }

            // Add Current Year parameter...
            ATransformer.AddParam("current-year", DateTime.Now.Year);

            // Call underlying transformer with current head transformer...
            return this.Transform(ATransformer);
        }

        /// <summary>
        /// Add navigation breadcrumbs to the crumb adapter. 
        /// </summary>
        /// <param name="AnIBreadCrumbAdapter">IBreadCrumbAdapter supplied by containing document.</param>
        public void AdornCrumb(IBreadCrumbAdapter AnIBreadCrumbAdapter)
        {
            if (AnIBreadCrumbAdapter != null && XmlTemplateDoc != null)
            {
                // Select breadcrumb associated with current action and add to object model...
                XmlNode breadCrumbNode = XmlTemplateDoc.SelectSingleNode(string.Format("/template/activities/activity[@type = ../@current-activity and @data-type = '']/memo[lang('{0}')]", LanguageCode));
                
                if (breadCrumbNode != null)
                {
                    // Add...
                    AnIBreadCrumbAdapter.Add(string.Format("{0}: {1}", breadCrumbNode.InnerText, this.ToString()));
                }
            }
        }

        #endregion
        #region Supplimentary Methods

        /// <summary>
        /// This method inspects the underlying template and discovers any modifications that have been made (as compared to the 
        /// previous value) and if any modifications are found, an instuction to undo the modification 
        /// is assigned as an undoable.
        /// This method should be called as soon as possible upon receiving POST data and should only be called when such daata is comparable to
        /// data in the database. This means that if you have just created a new unit in the database, the first POST that follows should call
        /// this method.
        /// </summary>
        protected void AssignUndoableUpdates()
        {
            // The narrative to be associated with the recognized undoable...
            string recognizedUndoableNarrative = string.Empty;

            // Instructions required to undo the recognized modifications...
            List<string> recognizedModificationInstructions = new List<string>();
            
            // Validate...
            if (XmlTemplateDoc != null)
            {
                // Acquire the title of the entity for which edits happened...
                string title = XmlTemplateDoc.SelectSingleNode(@"/template/meta-info/name").InnerText;

                // Table name...
                string databaseTable = XmlTemplateDoc.SelectSingleNode(@"/template/data").Attributes["table-name"].Value;

                // Series of where clauses that limits the output of the update instruction...
                StringBuilder whereClause = new StringBuilder();

                // Select the primary-index datum(s) and construct the where clause from it. The where clause will be used to limit
                // the reach of the undo operation if/when required...
                XmlNodeList primaryIndexList = XmlTemplateDoc.SelectNodes(@"/template/data/datum[(@primary-index = 'true') or ((@pseudo_index = 'true') and (@packed = 'true'))]");
                bool isNotFirst = false;
               
                if (primaryIndexList != null && primaryIndexList.Count > 0)
                {
                    whereClause.Append(@"WHERE ");

                    foreach (XmlNode primaryIndexNode in primaryIndexList)
                    {
                        // Append and And if this is not the first iteration...
                        if (isNotFirst)
                        {
                            whereClause.Append(@" AND ");
                        }

                        // Append the where clause for this fieldname...
                        whereClause.AppendFormat("{0} = '{1}'", primaryIndexNode.Attributes[@"name"].Value, Utilities.SQLEncode(primaryIndexNode.SelectSingleNode(@"meta-info/value").InnerText));

                        // No longer the first iteration...
                        isNotFirst = true;
                    } 
                }

                // Now select all datum nodes where value != previous-value...
                List<string> displayableModList = new List<string>();

                XmlNodeList modifiedDatumList = XmlTemplateDoc.SelectNodes(@"/template/data/datum[(meta-info/value != meta-info/previous-value) and (@packed = 'true')]");
                
                if (modifiedDatumList != null && modifiedDatumList.Count > 0)
                {
                    foreach (XmlNode modifiedDatum in modifiedDatumList)
                    {
                        // Pull the data about data...
                        string datumName = modifiedDatum.Attributes[@"name"].Value;
                        string datumValue = modifiedDatum.SelectSingleNode(@"meta-info/value").InnerText;
                        string datumValueBefore = modifiedDatum.SelectSingleNode(@"meta-info/previous-value").InnerText;
                        string displayableMod = modifiedDatum.SelectSingleNode(string.Format(@"display/label/memo[lang('{0}')]", LanguageCode))?.InnerText;

                        // Acquire human readable version of the title...
                        if (displayableMod != null)
                        {
                            // Acquire next displayable modification title...
                            displayableModList.Add(displayableMod);
                        }

                        // Construct the undoable...
                        recognizedModificationInstructions.Add(string.Format("UPDATE {0} SET {1} = '{3}' {4} AND {1} = '{2}'", databaseTable, datumName, Utilities.SQLEncode(datumValue), Utilities.SQLEncode(datumValueBefore), whereClause.ToString()));
                    }
                }

                // Construct the undoable narrative...
                if (displayableModList.Count > 0 && recognizedModificationInstructions.Count > 0 && displayableModList.Count == recognizedModificationInstructions.Count)
                {
                    recognizedUndoableNarrative = string.Format("Rollback modifications to the {0} of the {1} {2}.", string.Join(", ", displayableModList.ToArray()), this.ToString(), title);
                }

                // If the narrative is valid, assign undoable...
                if (!string.IsNullOrEmpty(recognizedUndoableNarrative))
                {
                    // Assign the undoable instruction...
                    this.AssignUndoable(recognizedUndoableNarrative, recognizedModificationInstructions);
                }
            } 
        }

        /// <summary>
        /// Provides an alternate means by which derived classes may validate a template datum unit. All base class
        /// approaches attempt to locate to proper validation routines based on the schema definition of the template
        /// itself. However, there are occastions where a derived class need access to all of the datums and there
        /// values to validate datum 'x' and as such this method provides such a hook...
        /// </summary>
        /// <param name="DatumName">The datum name being interrogated.</param>
        /// <param name="Datum">The current datum (as defined by the template) being interrogated.</param>
        /// <param name="Value">The current VALUE of the datum</param>
        /// <returns>bool - true if valid, false otherwise...</returns>
        protected virtual bool IsValidCustom(string DatumName, string Datum, string Value)
        {
            return false;
        }

        /// <summary>
        /// Validate the contents of the underlying template. 
        /// This method indentifies each datum within the template, grabbing the value of the datum and using 
        /// the appropriate validator, determining whether the value of the datum is valid. In addition, 
        /// depending on the configured validator, more stringent tests may occur to validate the content 
        /// more accurately.
        /// </summary>
        /// <returns></returns>
        protected bool IsValid()
        {
            // Assume valid until something else shows...
            bool pass = true;

            // Validate...
            if (XmlTemplateDoc != null)
            {
                // Select all data/datum nodes...
                XmlNodeList datumNodeList = XmlTemplateDoc.SelectNodes(@"/template/data/datum");

                if (datumNodeList != null && datumNodeList.Count > 0)
                {
                    // Process by node...
                    string datum;
                    string value;
                    XmlNode validationNode = null;
                    bool required;

                    foreach (XmlNode datumNode in datumNodeList)
                    {
                        // Pull the datum-name...
                        datum = datumNode.Attributes["name"].Value;

                        // Pull the value...
                        value = datumNode.SelectSingleNode(@"meta-info/value").InnerText;

                        // Pull the validation node...
                        validationNode = datumNode.SelectSingleNode(@"validation");

                        // required flag...
                        required = validationNode != null && bool.Parse(validationNode.Attributes["required"].Value);
                       
                        // Test (required and empty) OR (not required and (NOT empty OR ELEMENT NODES ARE PRESENT))...
                        if ( required && string.IsNullOrEmpty(value) && validationNode.SelectNodes("*").Count <= 0 )
                        {
                            // If value is required and empty, value is absent thus invalid.
                            pass = false;
                        }
                        else if ( required || (!required && !string.IsNullOrEmpty(value)) )
                        {
                            // Valid case only occurs when: (required and value is good) OR (not required but value is present)...
                            if (validationNode != null && validationNode.ChildNodes.Count > 0)
                            {
                                // Validate...
                                pass &= ProcessValidators(validationNode.ChildNodes, datum, value);
                            }
                        }
                    }
                }
            }

            return pass;
        }

        /// <summary>
        /// Process an xmlnode series of validitors...
        /// </summary>
        /// <param name="Validators"></param>
        /// <returns></returns>
        private bool ProcessValidators(XmlNodeList Validators, string DatumName, string DatumValue)
        { 
             // Assume valid until something else shows...
            bool pass = true;

            // Validate...
            if (Validators != null && Validators.Count > 0 && !string.IsNullOrEmpty(DatumName))
            {
                // Proceed (in order) through validators...
                bool result = false;

                string validatorNodeCustom = ConfigurationManager.AppSettings["validator.nodename.custom"];

                foreach (XmlNode nextChild in Validators)
                {
                    // Valid node types...
                    if (nextChild.NodeType == XmlNodeType.Element)
                    {
                        if (nextChild.Name == validatorNodeCustom)
                        {
                            result = IsValidCustom(DatumName, nextChild.Attributes["datum"].Value, DatumValue);
                        }
                        else
                        {
                            // Attempt to validate...
                            result = ValidatorFactory.DefaultInstance().AcquireValidator(nextChild.Name).IsValid(
                                nextChild.Attributes["datum"].Value, DatumValue);
                        }

                        // Adth explicit pass/fail marker...
                        nextChild.Attributes["passed"].Value = result.ToString().ToLower();

                        // Update overall...
                        pass &= result;
                    }
                }
            }

            return pass;
        }

        /// <summary>
        /// Appends a validation error to the datum of the template with the given name. 
        /// </summary>
        /// <param name="DatumName">The @name of the corresponding datum.</param>
        /// <param name="ErrorMessage">The message describing the validation error.</param>
        protected void AppendValidationError(string DatumName, string ErrorMessage)
        {
            if (XmlTemplateDoc != null)
            {
                // Acquire the node associated with the DatumName...
                XmlNode datumNode = AcquireDatumNode(DatumName);

                // Validate...
                if (datumNode != null)
                {
                    // Create the appendix node...
                    XmlNode appendixNode = XmlTemplateDoc.CreateElement(@"appendix");

                    // Create the datum attribute...
                    XmlAttribute datumAttribute = XmlTemplateDoc.CreateAttribute("datum");

                    // Create the passed attribute...
                    XmlAttribute passedAttribute = XmlTemplateDoc.CreateAttribute("passed");

                    // Adds the attributes to the node...
                    appendixNode.Attributes.Append(datumAttribute);
                    appendixNode.Attributes.Append(passedAttribute);

                    // Append the values to the attribute...
                    datumAttribute.AppendChild(XmlTemplateDoc.CreateTextNode(string.Empty));
                    passedAttribute.AppendChild(XmlTemplateDoc.CreateTextNode(bool.FalseString.ToLower()));

                    // Create the messages node...
                    XmlNode memoNode = XmlTemplateDoc.CreateElement(@"memo");

                    // Apply the language attribute to the messages node...
                    XmlAttribute languageAttribute = XmlTemplateDoc.CreateAttribute("xml:lang");
                    memoNode.Attributes.Append(languageAttribute);
                    languageAttribute.AppendChild(XmlTemplateDoc.CreateTextNode(LanguageCode));

                    // Append the values to the messages node...
                    memoNode.AppendChild(XmlTemplateDoc.CreateTextNode(ErrorMessage));

                    // Link the memo node to the appendix node...
                    appendixNode.AppendChild(memoNode);

                    // Select the validation node...
                    XmlNode validationNode = datumNode.SelectSingleNode(@"validation");

                    // Append the appendix node to the validation node...
                    validationNode.AppendChild(appendixNode);
                }
                else
                {
                    throw new ArgumentException(string.Format("Datum node with name '{0}' not found.", DatumName));
                }
            }
        }

        /// <summary>
        /// Attempts to apply a collection to be be appended to the underlying XML template.
        /// </summary>
        /// <param name="ACollection">The CollectionHandler containing the desired member.</param>
        protected void AppendCollection(ICollectionHandler ACollection)
        {
            if (ACollection != null && XmlTemplateDoc != null)
            {
                // Get document for collection...
                XmlDocument collectionDoc = ACollection.Acquire();

                // Select the collections node of interest...
                XmlNode collectionParentNode = XmlTemplateDoc.SelectSingleNode("/template/data/collections");

                if (collectionParentNode != null && collectionDoc != null)
                {
                    // Select all direct collections within document node...
                    XmlNodeList collectionNodeList = collectionDoc.SelectNodes(@"/collection");
 
                    // Append collection nodes if they exist...
                    if (collectionNodeList != null && collectionNodeList.Count > 0)
                    {
                        foreach (XmlNode collectionNode in collectionNodeList)
                        {
                            // Always discard the underlying collection prior to import...
                            DiscardIfCollectionExists(ref collectionParentNode, collectionNode.Attributes[@"id"].Value);

                            // Import node and append to collections node...
                            collectionParentNode.AppendChild( XmlTemplateDoc.ImportNode(collectionNode, true));
                        }
                    }
                }

                // Dispose of the collection handler...
                ACollection.Dispose();
            }
        }

        /// <summary>
        /// Discard an existing collection so that it can be replaced when inserting the new collecion...
        /// </summary>
        /// <param name="ParentNode"></param>
        /// <param name="Identity"></param>
        private void DiscardIfCollectionExists(ref XmlNode ParentNode, string Identity)
        {
            if (ParentNode != null && ParentNode.HasChildNodes && XmlTemplateDoc != null)
            {
                // Select the collection using it's identity member...
                XmlNodeList collections = ParentNode.SelectNodes(string.Format("collection[@id = '{0}']", Identity));
  
                if (collections != null && collections.Count > 0)
                {
                    foreach (XmlNode collection in collections)
                    {
                        // Blindly remove the child...
                        ParentNode.RemoveChild(collection);
                    }
                }
            }
        }

        /// <summary>
        /// Manufacture a url that directs to the insert page...
        /// </summary>
        /// <param name="Type">Type of integration required...</param>
        /// <param name="Identities">Array of identities... The first element in the array is interrogated for use as
        /// the primary identity, the second for the seconday identity, the third the identity and the fourth the identity...</param>
        /// <returns>string - url...</returns>
        protected string ManufactureInsertUrl(string Type, params object[] Identities)
        {
            return this.ManufactureUrl(ConfigurationManager.AppSettings["page.data.insert"], Type, Identities);
        }

        /// <summary>
        /// Manufacture a url that directs to the edit or modify page...
        /// </summary>
        /// <param name="Type">Type of integration required...</param>
        /// <param name="Identities">Array of identities... The first element in the array is interrogated for use as
        /// the primary identity, the second for the seconday identity, the third the identity and the fourth the identity...</param>
        /// <returns>string - url...</returns>
        protected string ManufactureModifyUrl(string Type, params object[] Identities)
        {
            return this.ManufactureUrl(ConfigurationManager.AppSettings["page.data.modify"], Type, Identities);
        }

        /// <summary>
        /// Manufacture a url that directs to the delete page...
        /// </summary>
        /// <param name="Type">Type of integration required...</param>
        /// <param name="Identities">Array of identities... The first element in the array is interrogated for use as
        /// the primary identity, the second for the seconday identity, the third the identity and the fourth the identity...</param>
        /// <returns>string - url...</returns>
        protected string ManufactureDiscardUrl(string Type, params object[] Identities)
        {
            return this.ManufactureUrl(ConfigurationManager.AppSettings["page.data.discard"], Type, Identities);
        }

        /// <summary>
        /// Manufacture a url that directs to the listing page...
        /// </summary>
        /// <param name="Type">Type of integration required...</param>
        /// <param name="Identities">Array of identities... The first element in the array is interrogated for use as
        /// the primary identity, the second for the seconday identity, the third the identity and the fourth the identity...</param>
        /// <returns>string - url...</returns>
        protected string ManufactureListUrl(string Type, params object[] Identities)
        {
            return this.ManufactureUrl(ConfigurationManager.AppSettings["page.data.list"], Type, Identities);
        }

        /// <summary>
        /// Manufacture a url that directs to the report page...
        /// </summary>
        /// <param name="Type">Type of integration required...</param>
        /// <param name="Identities">Array of identities... The first element in the array is interrogated for use as
        /// the primary identity, the second for the seconday identity, the third the identity and the fourth the identity...</param>
        /// <returns>string - url...</returns>
        protected string ManufactureReportUrl(string Type, params object[] Identities)
        {
            return this.ManufactureUrl(ConfigurationManager.AppSettings["page.data.report"], Type, Identities);
        }

        /// <summary>
        /// Manufacture a url that directs to the given page...
        /// </summary>
        /// <param name="Page">The page to direct to (defaults to the modify page)...</param>
        /// <param name="Type">Type of integration required...</param>
        /// <param name="Identities">Array of identities... The first element in the array is interrogated for use as
        /// the primary identity, the second for the seconday identity, the third the identity and the fourth the identity...</param>
        /// <returns>string - url...</returns>
        protected string ManufactureUrl(string Page, string Type, params object[] Identities)
        {
            // If the Page is empty...
            Page = string.IsNullOrEmpty(Page) ? ConfigurationManager.AppSettings["page.data.modify"] : Page;

            // Validate the type.....
            Type = string.IsNullOrEmpty(Type) ? this.EncodedType : Utilities.Encode(Type);

            string url = string.Format("{0}{1}?{2}={3}", this.SecureDocumentUrl, Page, this.TypeParamName, Type);

            // Check for identities...
            if (Identities != null && Identities.Length > 0)
            {
                if (Identities.Length > 0 && Identities[0] != null && !string.IsNullOrEmpty(Identities[0].ToString()))
                {
                    url = string.Format("{0}&{1}={2}", url, this.IdentityParamName, Utilities.Encode(Identities[0].ToString()));
                }
                if (Identities.Length > 1 && Identities[1] != null && !string.IsNullOrEmpty(Identities[1].ToString()))
                {
                    url = string.Format("{0}&{1}={2}", url, this.SecondIdentityParamName, Utilities.Encode(Identities[1].ToString()));
                }
                if (Identities.Length > 2 && Identities[2] != null && !string.IsNullOrEmpty(Identities[2].ToString()))
                {
                    url = string.Format("{0}&{1}={2}", url, this.ThirdIdentityParamName, Utilities.Encode(Identities[2].ToString()));
                }
                if (Identities.Length > 3 && Identities[3] != null && !string.IsNullOrEmpty(Identities[3].ToString()))
                {
                    url = string.Format("{0}&{1}={2}", url, this.FourthIdentityParamName, Utilities.Encode(Identities[3].ToString()));
                }
            }

            return url;
        }

        #endregion
        #region User Preferences...

        /// <summary>
        /// Assigns or updates a currently authenticated user's preference.
        /// </summary>
        /// <param name="Namespace">The namespace (or context) to which this assignment belongs.</param>
        /// <param name="Key">The preference's key (or name)</param>
        /// <param name="Value">The preference's data (can be null)</param>
        /// <returns>True = success, else false</returns>
        protected bool AssignUserPreference(string Namespace, string Key, object Value)
        {
            if (APreferenceHandler == null)
            {
                return false;
            }

            return APreferenceHandler.Assign(Namespace, Key, Value);
        }

        /// <summary>
        /// Acquires a preference for the currently authenticated user...
        /// </summary>
        /// <param name="Namespace">The namespace (or context) for which this acquisition is bound.</param>
        /// <param name="Key">The preference's key (or name)</param>
        /// <returns>The preference's data (null if the preference does not exist for the authenticated user). The user
        /// is also responsible for converting the prefernce data into its proper type (None of the objects returned from
        /// this call are strongly typed).</returns>
        protected object AcquireUserPreference(string Namespace, string Key)
        {
            if (APreferenceHandler == null)
            {
                return null;
            }

            return APreferenceHandler.Acquire(Namespace, Key);
        }

        /// <summary>
        /// Discard a preference for the currently authenticated user...
        /// </summary>
        /// <param name="Namespace">The namespace (or context) for which this discard is bound.</param>
        /// <param name="Key">The preference's key (or name)</param>
        /// <returns>True on success, else false...</returns>
        protected bool DiscardUserPreference(string Namespace, string Key)
        {
            if (APreferenceHandler == null)
            {
                return false;
            }

            return APreferenceHandler.Discard(Namespace, Key);
        }

        /// <summary>
        /// Reset preferences for the currently authenticated user...
        /// </summary>
        /// <param name="Namespace">The namespace (or context) for which this reset is bound. When it is null or empty, all
        /// preferences belonging to the currently authenticated user are reset...</param>
        /// <returns>True on success, else false...</returns>
        protected bool ResetUserPreferences(string Namespace)
        {
            if (APreferenceHandler == null)
            {
                return false;
            }

            return APreferenceHandler.Reset(Namespace);
        }
        #endregion
    }
}
