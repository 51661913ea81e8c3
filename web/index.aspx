<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="Zalneza.Common.Database" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework.Transform" %>
<%-- The user's index: the menu, that is the permissions document rendered through admincontent.xsl. --%>
<script runat="server">
string Menu = string.Empty;

void Page_Load(object sender, EventArgs e)
{
	using (IDbConnection AConnection = DbConnectionFactory.DefaultInstance().AcquireDbConnection())
	{
		Menu = SecurityHandlerFactory.DefaultInstance().AcquireSecurityHandler(null, AConnection).Render(new AdminContentTransformer());
	}
}
</script>
<html>
<head><title>Index</title></head>
<body>
<p><a href="logout.aspx">Sign out</a></p>
<%= Menu %>
</body>
</html>
