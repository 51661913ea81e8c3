/*
 * Configures the htmlhead stylesheet with a session timeout in seconds, the secure document URL
 * and the logout page, reading the session from the current HTTP context.
 */
using System.Configuration;
using System.Web;
using System.Web.SessionState;

//////////////////////////////////////////////////////////////////////////////
namespace Zalneza.Common.WebAppFramework.Transform
	{
	//////////////////////////////////////////////////////////////////////////
	public class HTMLHeadTransformer : XSLTransformerTemplate
		{
		//////////////////////////////////////////////////////////////////////
		private readonly HttpSessionState Session;

		//////////////////////////////////////////////////////////////////////
		public HTMLHeadTransformer()
			: base(string.Format("htmlhead{0}", ConfigurationManager.AppSettings["xsl.template.suffix"]))
			{
			try
				{
				this.Session = HttpContext.Current.ApplicationInstance.Session;
				}
			catch (HttpException)
				{
				// The replacement exception carries only this message; the original HttpException
				// is not attached.
				throw new HttpException("Problem initializing the HTMLHeadTransformer class. Unable to access the http request and/or session object from the current http context.");
				}

			// Session.Timeout is in minutes and one minute is taken off before converting, so a 20
			// minute timeout gives (20 - 1) * 60 = 1140 seconds.
			this.AddParam("session-timeout", (this.Session.Timeout - 1) * 60);
			this.AddParam("secure-doc-url", ConfigurationManager.AppSettings["document.url.secure"]);
			this.AddParam("page-user-logout", ConfigurationManager.AppSettings["page.user.logout"]);
			}
		//////////////////////////////////////////////////////////////////////
		}
	//////////////////////////////////////////////////////////////////////////
	}
