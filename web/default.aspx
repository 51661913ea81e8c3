<%@ Page Language="C#" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework" %>
<%-- Sign in: posts login and gatekey to the AccessAdapter, then goes where Join sends it. --%>
<script runat="server">
void Page_Load(object sender, EventArgs e)
{
	if (Request.HttpMethod == "POST")
	{
		string Url;
		using (AccessAdapter AnAccessAdapter = new AccessAdapter()) Url = AnAccessAdapter.Join();
		Response.Redirect(Url);
	}
}
</script>
<html>
<head><title>Sign in</title></head>
<body>
<h1>Sign in</h1>
<p class="error"><%= Server.HtmlEncode(Convert.ToString(Session["loginerror"])) %></p>
<form method="post" action="default.aspx">
<label>Login <input type="text" name="login" value="<%= Server.HtmlEncode(Convert.ToString(Session["loginname"])) %>" /></label>
<label>Password <input type="password" name="gatekey" /></label>
<input type="submit" value="Sign in" />
</form>
</body>
</html>
