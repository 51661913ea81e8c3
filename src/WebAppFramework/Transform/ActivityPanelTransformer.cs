using System.Configuration;

using Zalneza;
using Zalneza.Common.Utils;

namespace Zalneza.Common.WebAppFramework.Transform
{
	/// <summary>
	/// Renders the activity panel from the "activitypanel" template plus the configured template
	/// suffix. The parameters are added in the constructor, so they apply to every transform this
	/// instance performs.
	/// </summary>
	public class ActivityPanelTransformer : XSLTransformerTemplate
	{
		public ActivityPanelTransformer()
			: base(string.Format("activitypanel{0}", ConfigurationManager.AppSettings["xsl.template.suffix"]))
		{
			// Every value is read from appSettings. A missing key passes null to AddParam, which the
			// argument list refuses with an ArgumentNullException, so construction fails.
			this.AddParam("secure-doc-url", ConfigurationManager.AppSettings["document.url.secure"]);
			this.AddParam("request-params-type", ConfigurationManager.AppSettings["request.params.type"]);
			this.AddParam("request-params-identity", ConfigurationManager.AppSettings["request.params.identity"]);
			this.AddParam("request-params-second-identity", ConfigurationManager.AppSettings["request.params.secondidentity"]);
			this.AddParam("request-params-third-identity", ConfigurationManager.AppSettings["request.params.thirdidentity"]);
			this.AddParam("request-params-redirect", ConfigurationManager.AppSettings["request.params.redirect"]);
			this.AddParam("request-params-page", ConfigurationManager.AppSettings["request.params.page"]);
			this.AddParam("request-params-sort", ConfigurationManager.AppSettings["request.params.sort"]);
			this.AddParam("filter-namespace", ConfigurationManager.AppSettings["request.filter.namespace"]);

			// The current request URL is sanitized before it is URL-encoded. This lets the
			// template carry it as a redirect target inside query strings.
			string url = WebUtilities.SanitizeURL();
			this.AddParam("redirect", Utilities.Encode(url));
			this.AddParam("redirect-on-discard", Utilities.Encode(string.Format("{0}{1}", ConfigurationManager.AppSettings["document.url.secure"], ConfigurationManager.AppSettings["page.user.index"])));
			// Unlike redirect-on-discard, this redirect is the bare index page, with no secure URL
			// prefix.
			this.AddParam("redirect-generic", Utilities.Encode(ConfigurationManager.AppSettings["page.user.index"]));
			this.AddParam("default-list-page", ConfigurationManager.AppSettings["page.data.list"]);
			this.AddParam("default-insert-modify-page", ConfigurationManager.AppSettings["page.data.modify"]);
			this.AddParam("default-discard-page", ConfigurationManager.AppSettings["page.data.discard"]);
			this.AddParam("default-report-page", ConfigurationManager.AppSettings["page.data.report"]);
			this.AddParam("button-suffix", ConfigurationManager.AppSettings["image.button.suffix"]);
		}
	}
}
