/*
 * Configures the htmlcolumnarlist stylesheet from appSettings, once per instance. It passes
 * request parameter names, the filter namespace, the redirect and current page URLs, the default
 * list, modify, discard and report pages, the button and icon suffixes and the paging settings.
 */
using System.Configuration;

//////////////////////////////////////////////////////////////////////////////
namespace Zalneza.Common.WebAppFramework.Transform
	{
	//////////////////////////////////////////////////////////////////////////////
	public class HTMLColumnarListTransformer : XSLTransformerTemplate
		{
		//////////////////////////////////////////////////////////////////////////
		public HTMLColumnarListTransformer()
			: base(string.Format("htmlcolumnarlist{0}", ConfigurationManager.AppSettings["xsl.template.suffix"]))
			{
			// These names must match xsl:param names declared in the stylesheet; a parameter the
			// stylesheet does not declare is ignored by the transform.
			this.AddParam("secure-doc-url", ConfigurationManager.AppSettings["document.url.secure"]);
			this.AddParam("request-params-type", ConfigurationManager.AppSettings["request.params.type"]);
			this.AddParam("request-params-identity", ConfigurationManager.AppSettings["request.params.identity"]);
			this.AddParam("request-params-second-identity", ConfigurationManager.AppSettings["request.params.secondidentity"]);
			this.AddParam("request-params-third-identity", ConfigurationManager.AppSettings["request.params.thirdidentity"]);
			this.AddParam("request-params-redirect", ConfigurationManager.AppSettings["request.params.redirect"]);
			this.AddParam("request-params-page", ConfigurationManager.AppSettings["request.params.page"]);
			this.AddParam("request-params-sort", ConfigurationManager.AppSettings["request.params.sort"]);
			this.AddParam("filter-namespace", ConfigurationManager.AppSettings["request.filter.namespace"]);

			// The sanitized URL is used twice: encoded for the redirect parameter and unencoded as
			// current-page-url.
			string sURL = Common.Utils.WebUtilities.SanitizeURL();
			this.AddParam("redirect", Common.Utils.Utilities.Encode(sURL));
			this.AddParam("current-page-url", sURL);
			this.AddParam("default-list-page", ConfigurationManager.AppSettings["page.data.list"]);
			this.AddParam("default-insert-modify-page", ConfigurationManager.AppSettings["page.data.modify"]);
			this.AddParam("default-discard-page", ConfigurationManager.AppSettings["page.data.discard"]);
			this.AddParam("default-report-page", ConfigurationManager.AppSettings["page.data.report"]);
			this.AddParam("button-suffix", ConfigurationManager.AppSettings["image.button.suffix"]);
			this.AddParam("icon-suffix", ConfigurationManager.AppSettings["image.icon.suffix"]);
			// Both paging values are passed as the raw appSettings strings, so the stylesheet
			// receives them as XPath strings such as "10", not as numbers.
			this.AddParam("items-per-page", ConfigurationManager.AppSettings["pages.columnar.items.per"]);
			this.AddParam("visible-page-count", ConfigurationManager.AppSettings["pages.visible.count"]);
			}
		//////////////////////////////////////////////////////////////////////////
		}
	//////////////////////////////////////////////////////////////////////////////
	}
