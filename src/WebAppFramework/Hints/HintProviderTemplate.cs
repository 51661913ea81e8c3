/*
 * Builds an XML list of search hints for the current web request. The constructor reads the active
 * input, a debug flag, filters and the client id from the request and session, and reads URL
 * parameter names from app settings. Subclasses add hint elements with AppendHint, usually with
 * URLs from ManufactureUrl or ManufactureModifyUrl, and AcquireHints then attaches the root and
 * returns the XML. The request, session and response document are captured once at construction,
 * so an instance belongs to the request it was created in.
 */
namespace Zalneza.Common.WebAppFramework.Hints {
   using System;
   using System.Collections.Specialized;
   using System.Configuration;
   using System.Security.Authentication;
   using System.Web;
   using System.Web.SessionState;
   using System.Xml;
   using Zalneza.Common.Utils;

   public abstract class HintProviderTemplate : IProvideSearchHints, IDisposable {
      /// <summary>
      /// Filters arrive as name=value pairs joined by this character, as in "a=1|b=2".
      /// </summary>
      protected const char FILTER_SEPARATOR = '|';
      protected const char NAME_VALUE_SEPARATOR = '=';
      private HttpRequest Request = null;
      private HttpSessionState Session = null;
      private XmlDocument XmlResponseDoc = null;
      private XmlNode ParentNode = null;
      protected string ActiveInput = string.Empty;
      protected string ActiveInputText = string.Empty;
      protected NameValueCollection Filters = null;
      protected ulong ClientId = 0;
      protected bool Debug = false;
      protected string SecureDocumentUrl;
      protected string TypeParamName;
      protected string IdentityParamName;
      protected string SecondIdentityParamName;
      protected string ThirdIdentityParamName;
      protected string FourthIdentityParamName;
		/// <summary>
		/// Construction reads the current HTTP context, so it has to run within a request.
		/// </summary>
		public HintProviderTemplate()	{
         this.Initialize();
      }
      #region IDisposable Members

      public virtual void Dispose() {
      }

      #endregion

      private void Initialize() {
         try {
            // An HttpException raised while reaching the request or session is replaced by a new
            // HttpException with a fixed message.
            this.Request = HttpContext.Current.ApplicationInstance.Request;
            this.Session = HttpContext.Current.ApplicationInstance.Session;
         } catch (HttpException) {
            throw new HttpException("Problem initializing the DefaultHintProvider class. Unable to access the http request and/or session object from the current http context.");
         }
         // Without a request or session, none of the request-driven fields are set. The
         // app-setting fields and the response document below are still prepared.
         if (this.Request != null && this.Session != null) {
            this.ActiveInput = this.Request[ConfigurationManager.AppSettings["request.params.activeinput"]] != null ? this.Request[ConfigurationManager.AppSettings["request.params.activeinput"]] : string.Empty;
            // Debug ends up true only when the parameter is present and parses as true. A value
            // such as "yes" fails the parse, and TryParse then writes false.
            this.Debug = this.Request[ConfigurationManager.AppSettings["request.params.debug"]] != null && bool.TryParse(this.Request[ConfigurationManager.AppSettings["request.params.debug"]], out Debug) && Debug;
            if (this.Request[ConfigurationManager.AppSettings["request.params.filters"]] != null) {
               // Filters stays null when the parameter is absent, which the ActiveInputText check
               // below allows for.
               ExtractFilters(this.Request[ConfigurationManager.AppSettings["request.params.filters"]]);
            }
            // The stored session value is parsed as an unsigned number. With nothing stored,
            // ClientId is 0; a non-numeric value makes ulong.Parse throw FormatException.
            this.ClientId = this.Session[ConfigurationManager.AppSettings["session.clientid.store"]] != null ? ulong.Parse(this.Session[ConfigurationManager.AppSettings["session.clientid.store"]].ToString()) : 0;
            // The text of the active input comes from the filter of the same name. With
            // ActiveInput "a" and filters "a=Os|b=1", ActiveInputText is "Os".
            this.ActiveInputText = this.Filters != null && this.Filters.HasKeys() && this.Filters[this.ActiveInput] != null ? this.Filters[this.ActiveInput] : string.Empty;
         }
         // Each missing setting becomes an empty string, so ManufactureUrl would then write an
         // empty prefix or parameter name.
         this.SecureDocumentUrl = ConfigurationManager.AppSettings["document.url.secure"] != null ? ConfigurationManager.AppSettings["document.url.secure"] : string.Empty;
         this.IdentityParamName = ConfigurationManager.AppSettings["request.params.identity"] != null ? ConfigurationManager.AppSettings["request.params.identity"] : string.Empty;
         this.SecondIdentityParamName = ConfigurationManager.AppSettings["request.params.secondidentity"] != null ? ConfigurationManager.AppSettings["request.params.secondidentity"] : string.Empty;
         this.ThirdIdentityParamName = ConfigurationManager.AppSettings["request.params.thirdidentity"] != null ? ConfigurationManager.AppSettings["request.params.thirdidentity"] : string.Empty;
         this.FourthIdentityParamName = ConfigurationManager.AppSettings["request.params.fourthidentity"] != null ? ConfigurationManager.AppSettings["request.params.fourthidentity"] : string.Empty;
         this.TypeParamName = ConfigurationManager.AppSettings["request.params.type"] != null ? ConfigurationManager.AppSettings["request.params.type"] : string.Empty;
         this.XmlResponseDoc = new XmlDocument();
         // The root is created but attached only in AcquireHints, so AppendHint can fill it first.
         this.ParentNode = this.XmlResponseDoc.CreateElement("hints");
      }

      private void ExtractFilters(string FilterQueryString) {
         Filters = new NameValueCollection();
         if (!string.IsNullOrEmpty(FilterQueryString)) {
            // A pair without "=" or with more than one, such as "a=b=c", does not split into
            // exactly two parts and is skipped. A repeated name is added again, and
            // NameValueCollection then returns its values joined by commas.
            string[] FilterPairs = FilterQueryString.Split(FILTER_SEPARATOR);
            foreach (string FilterPair in FilterPairs) {
               string[] NameValue = FilterPair.Split(NAME_VALUE_SEPARATOR);
               if (NameValue.Length == 2) {
                  this.Filters.Add(NameValue[0], NameValue[1]);
               }
            }
         }
      }

      /// <summary>
      /// Appends the root element to the document and returns the document's XML. A second call
      /// on the same instance moves the same root back into place, so it adds no second root.
      /// </summary>
      public virtual string AcquireHints() {
         this.XmlResponseDoc.AppendChild(this.ParentNode);
         return this.XmlResponseDoc.InnerXml;
      }

      protected void AppendHint(string Identity, string Url, string Display, string Tag) {
         if (this.XmlResponseDoc != null && this.ParentNode != null) {
            // An empty Identity, Url or Display throws ArgumentException. Tag is not checked.
            if (!string.IsNullOrEmpty(Identity) && !string.IsNullOrEmpty(Url) && !string.IsNullOrEmpty(Display)) {
               XmlNode Hint = this.XmlResponseDoc.CreateElement("hint");
               XmlAttribute Id = this.XmlResponseDoc.CreateAttribute("id");
               XmlAttribute HintTag = this.XmlResponseDoc.CreateAttribute("tag");
               XmlAttribute TargetUrl = this.XmlResponseDoc.CreateAttribute("url");
               Hint.Attributes.Append(Id);
               Hint.Attributes.Append(HintTag);
               Hint.Attributes.Append(TargetUrl);
               Id.AppendChild(this.XmlResponseDoc.CreateTextNode(Identity));
               HintTag.AppendChild(this.XmlResponseDoc.CreateTextNode(Tag));
               TargetUrl.AppendChild(this.XmlResponseDoc.CreateTextNode(Url));
               // Display becomes the element's text, while the identity, tag and URL are
               // attributes.
               Hint.AppendChild(this.XmlResponseDoc.CreateTextNode(Display));
               this.ParentNode.AppendChild(Hint);
            } else {
               throw new ArgumentException(string.Format("DefaultHintProvider::AppendHint({0}, {1}, {2}): All arguments must not be empty or null.", Identity, Url, Display));
            }
         } else {
            throw new Exception(string.Format("DefaultHintProvider::AppendHint({0}, {1}, {2}): Xml response document did not load properly.", Identity, Url, Display));
         }
      }

      protected string ManufactureModifyUrl(string Type, params object[] Identities) {
         // The target page is the page.data.modify setting.
         return ManufactureUrl(ConfigurationManager.AppSettings["page.data.modify"], Type, Identities);
      }
      /// <summary>
      /// Builds a URL such as "&lt;secure url&gt;&lt;page&gt;?type=T&amp;id=I&amp;id2=J", where T, I and J
      /// are the type and identities passed through Utilities.Encode. Up to four identities are
      /// used, and null or empty identities are skipped without shifting the later ones into their
      /// slots.
      /// </summary>
      protected string ManufactureUrl(string Page, string Type, params object[] Identities) {
         // An empty page also falls back to page.data.modify. An empty type still writes the type
         // parameter, with no value after "=".
         Page = string.IsNullOrEmpty(Page) ? ConfigurationManager.AppSettings["page.data.modify"] : Page;
         Type = string.IsNullOrEmpty(Type) ? string.Empty : Utilities.Encode(Type);
         string Url = string.Format("{0}{1}?{2}={3}", this.SecureDocumentUrl, Page, this.TypeParamName, Type);
         if (Identities != null && Identities.Length > 0) {
            // Identities after the fourth are ignored. Each identity is turned into text with
            // ToString before encoding, so the number 7 is written as "7".
            if (Identities.Length > 0 && Identities[0] != null && !string.IsNullOrEmpty(Identities[0].ToString())) {
               Url = string.Format("{0}&{1}={2}", Url, this.IdentityParamName, Utilities.Encode(Identities[0].ToString()));
            }
            if (Identities.Length > 1 && Identities[1] != null && !string.IsNullOrEmpty(Identities[1].ToString())) {
               Url = string.Format("{0}&{1}={2}", Url, this.SecondIdentityParamName, Utilities.Encode(Identities[1].ToString()));
            }
            if (Identities.Length > 2 && Identities[2] != null && !string.IsNullOrEmpty(Identities[2].ToString())) {
               Url = string.Format("{0}&{1}={2}", Url, this.ThirdIdentityParamName, Utilities.Encode(Identities[2].ToString()));
            }
            if (Identities.Length > 3 && Identities[3] != null && !string.IsNullOrEmpty(Identities[3].ToString())) {
               Url = string.Format("{0}&{1}={2}", Url, this.FourthIdentityParamName, Utilities.Encode(Identities[3].ToString()));
            }
         }
         return Url;
      }
   }
}
