<%@ Page Language="C#" %>
<%@ Import Namespace="Zalneza.Common.Utils" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework" %>
<%-- Add and edit: GET with an identity unpacks the record, POST packs the form; the form shows
     again with its errors when Pack refuses it. --%>
<script runat="server">
string Head, Crumbs, Body;

void Page_Load(object sender, EventArgs e)
{
	IDataHandler AHandler = Handlers.AcquireDataHandler(Request["type"]);
	if (AHandler == null) { Response.StatusCode = 404; Response.End(); }
	string Target = null;
	try
	{
		if (Request.HttpMethod == "POST")
		{
			if (AHandler.Pack())
				Target = Utilities.Decode(Request["redirect"] ?? string.Empty) ?? string.Format("list.aspx?type={0}", Server.UrlEncode(Request["type"]));
		}
		else if (Request["id"] != null)
		{
			AHandler.UnPack();
		}
		if (Target == null)
		{
			using (IBreadCrumbAdapter ACrumbAdapter = BreadCrumbAdapterFactory.DefaultInstance().AcquireBreadCrumbAdapter(null))
			{
				AHandler.AdornCrumb(ACrumbAdapter);
				Crumbs = ACrumbAdapter.Render();
			}
			Head = AHandler.AcquireHTMLHead();
			Body = AHandler.Render();
		}
	}
	finally
	{
		AHandler.Dispose();
	}
	if (Target != null) Response.Redirect(Target);
}
</script>
<html>
<head><%= Head %></head>
<body>
<p><a href="index.aspx">Index</a> | <a href="logout.aspx">Sign out</a></p>
<%= Crumbs %>
<%= Body %>
</body>
</html>
