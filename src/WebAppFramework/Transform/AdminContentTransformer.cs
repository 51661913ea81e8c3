/*
 * Configures the admincontent stylesheet with the secure document URL, request parameter names,
 * filter namespace, an encoded redirect back to the sanitized current URL and the icon suffix.
 */
using System.Configuration;

using Zalneza;
using Zalneza.Common.Database;

namespace Zalneza.Common.WebAppFramework.Transform
{
	/// <summary>
	/// Renders admin content from the "admincontent" template. It is the only transformer that
	/// reports itself as security based.
	/// </summary>
	public class AdminContentTransformer : XSLTransformerTemplate
	{
		/// <summary>
		/// The template name is "admincontent" plus the xsl.template.suffix setting, so ".xsl"
		/// gives "admincontent.xsl". The base constructor loads it before any parameter below is
		/// added.
		/// </summary>
		public AdminContentTransformer()
			: base(string.Format("admincontent{0}", ConfigurationManager.AppSettings["xsl.template.suffix"]))
		{
			this.AddParam("secure-doc-url", ConfigurationManager.AppSettings["document.url.secure"]);
			this.AddParam("request-params-type", ConfigurationManager.AppSettings["request.params.type"]);
			this.AddParam("request-params-identity", ConfigurationManager.AppSettings["request.params.identity"]);
			this.AddParam("request-params-redirect", ConfigurationManager.AppSettings["request.params.redirect"]);
			this.AddParam("filter-namespace", ConfigurationManager.AppSettings["request.filter.namespace"]);

			string url = Common.Utils.WebUtilities.SanitizeURL();
			this.AddParam("redirect", Common.Utils.Utilities.Encode(url));
			this.AddParam("icon-suffix", ConfigurationManager.AppSettings["image.icon.suffix"]);
		}

		public override bool IsSecurityBased()
		{
			return (true);
		}
	}
}
