<%@ Page Language="C#" %>
<%@ Import Namespace="System.Configuration" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework" %>
<%-- Undo: the journal entry of the identity parameter is undone, then back to the index. --%>
<script runat="server">
void Page_Load(object sender, EventArgs e)
{
	using (UndoAdapter AnUndoAdapter = new UndoAdapter())
	{
		AnUndoAdapter.Undo();
	}
	Response.Redirect(ConfigurationManager.AppSettings["page.user.index"]);
}
</script>
