<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="System.Xml" %>
<%@ Import Namespace="Zalneza.Common.Database" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework" %>
<%-- A caller's page (CallerPageTests): op = assign, acquire, discard or reset of the signed-in user's preference ns/key. --%>
<script runat="server">
void Page_Load(object sender, EventArgs e)
{
	using (IDbConnection AConnection = DbConnectionFactory.DefaultInstance().AcquireDbConnection())
	using (IPreferenceHandler AHandler = PreferenceHandlerFactory.DefaultInstance().AcquirePreferenceHandler(null, AConnection))
	{
		string ANamespace = Request["ns"], AKey = Request["key"];
		switch (Request["op"])
		{
			case "assign": Response.Write(AHandler.Assign(ANamespace, AKey, Request["value"])); break;
			case "discard": Response.Write(AHandler.Discard(ANamespace, AKey)); break;
			case "reset": Response.Write(AHandler.Reset(ANamespace)); break;
			default: XmlNode ANode = AHandler.Acquire(ANamespace, AKey) as XmlNode; Response.Write(ANode == null ? "(none)" : ANode.InnerText); break;
		}
	}
}
</script>
