/*
 * Configures the htmlsearchbox stylesheet with the redirect request parameter name and the filter
 * namespace. The namespace goes under request-filter-namespace, not the filter-namespace used by
 * the activity panel, admin content and columnar list transformers, so the stylesheet must declare
 * that name.
 */
using System.Configuration;

///////////////////////////////////////////////////////////////////////////////
namespace Zalneza.Common.WebAppFramework.Transform
	{
	///////////////////////////////////////////////////////////////////////
	public class HTMLSearchBoxTransformer : XSLTransformerTemplate
		{
		///////////////////////////////////////////////////////////////
		public HTMLSearchBoxTransformer()
			: base(string.Format("htmlsearchbox{0}", ConfigurationManager.AppSettings["xsl.template.suffix"]))
			{
			this.AddParam("request-params-redirect", ConfigurationManager.AppSettings["request.params.redirect"]);
			this.AddParam("request-filter-namespace", ConfigurationManager.AppSettings["request.filter.namespace"]);
			}
		///////////////////////////////////////////////////////////////
		}
	///////////////////////////////////////////////////////////////////
	}
