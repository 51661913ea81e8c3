<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework" %>
<%-- A caller's page (CallerPageTests): the date parameters gadget.xml's posted date filter gives a list's query. --%>
<script runat="server">
class GadgetList : ListHandlerTemplate
{
	public string Filters()
	{
		IDbCommand ACommand = ADataView.CreateCommand();
		AssignFilterParams(ACommand);
		string Text = "";
		foreach (IDataParameter AParam in ACommand.Parameters) Text += string.Format("{0}={1:yyyy-MM-dd HH:mm:ss} ", AParam.ParameterName, AParam.Value);
		return Text.Trim();
	}
}

void Page_Load(object sender, EventArgs e)
{
	using (GadgetList AList = new GadgetList()) Response.Write(AList.Filters());
}
</script>
