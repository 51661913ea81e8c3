<%@ Page Language="C#" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework" %>
<%-- Sign out: the AccessAdapter leaves the session and says where to go next. --%>
<script runat="server">
void Page_Load(object sender, EventArgs e)
{
	string Url;
	using (AccessAdapter AnAccessAdapter = new AccessAdapter()) Url = AnAccessAdapter.Leave();
	Response.Redirect(Url);
}
</script>
