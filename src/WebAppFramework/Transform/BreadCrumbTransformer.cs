/*
 * Configures the breadcrumbs stylesheet, adding only the name of the redirect request parameter
 * from appSettings.
 */
using System.Configuration;

namespace Zalneza.Common.WebAppFramework.Transform
{
	public class BreadCrumbTransformer : XSLTransformerTemplate
	{
		public BreadCrumbTransformer()
			: base(string.Format("breadcrumbs{0}", ConfigurationManager.AppSettings["xsl.template.suffix"]))
		{
			this.AddParam("request-params-redirect", ConfigurationManager.AppSettings["request.params.redirect"]);
		}
	}
}
