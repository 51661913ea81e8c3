<%@ Page Language="C#" %>
<%@ Import Namespace="Zalneza.Common.Utils" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework.Transform" %>
<%-- Add and edit: GET with an identity unpacks the record, POST packs the form; the form shows
     again with its errors when Pack refuses it; the activity panel beside it links to the record's
     other activities. --%>
<script runat="server">
string Head, Crumbs, Panel, Body;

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
			Panel = AHandler.Render(new ActivityPanelTransformer());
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
<%= Panel %>
<%= Body %>
</body>
</html>
