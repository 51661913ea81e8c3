<%@ Page Language="C#" %>
<%@ Import Namespace="Zalneza.Common.Utils" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework" %>
<%-- Discard: the handler for the type parameter discards the record of the identity, then the
     browser goes back to where the link came from. --%>
<script runat="server">
void Page_Load(object sender, EventArgs e)
{
	IDataHandler AHandler = Handlers.AcquireDataHandler(Request["type"]);
	if (AHandler == null) { Response.StatusCode = 404; Response.End(); }
	try
	{
		AHandler.Discard();
	}
	finally
	{
		AHandler.Dispose();
	}
	Response.Redirect(Utilities.Decode(Request["redirect"] ?? string.Empty) ?? string.Format("list.aspx?type={0}", Server.UrlEncode(Request["type"])));
}
</script>
