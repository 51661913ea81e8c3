<%@ Page Language="C#" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework.Transform" %>
<%-- A list screen: the list handler for the type parameter, rendered as its search box above a columnar list. --%>
<script runat="server">
string Head, Crumbs, Search, Body;

void Page_Load(object sender, EventArgs e)
{
	IListHandler AHandler = Handlers.AcquireListHandler(Request["type"]);
	if (AHandler == null) { Response.StatusCode = 404; Response.End(); }
	try
	{
		using (IBreadCrumbAdapter ACrumbAdapter = BreadCrumbAdapterFactory.DefaultInstance().AcquireBreadCrumbAdapter(null))
		{
			AHandler.AdornCrumb(ACrumbAdapter);
			Crumbs = ACrumbAdapter.Render();
		}
		Head = AHandler.AcquireHTMLHead();
		Search = AHandler.Render(new HTMLSearchBoxTransformer());
		Body = AHandler.Render();
	}
	finally
	{
		AHandler.Dispose();
	}
}
</script>
<html>
<head><%= Head %></head>
<body>
<p><a href="index.aspx">Index</a> | <a href="logout.aspx">Sign out</a></p>
<%= Crumbs %>
<%= Search %>
<%= Body %>
</body>
</html>
