<%@ Page Language="C#" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework.Hints" %>
<%-- A caller's page (CallerPageTests): a hint per filter, then the ArgumentException of an empty hint. --%>
<script runat="server">
class FilterHints : HintProviderTemplate
{
	public override string AcquireHints()
	{
		foreach (string AName in Filters.AllKeys)
			AppendHint(AName, ManufactureModifyUrl(null, ClientId, Filters[AName]), Filters[AName], AName == ActiveInput ? ActiveInputText : "");
		try { AppendHint("", "", "", ""); }
		catch (ArgumentException AnException) { AppendHint("error", "-", AnException.Message, ""); }
		return base.AcquireHints();
	}
}

void Page_Load(object sender, EventArgs e)
{
	using (FilterHints AProvider = new FilterHints()) Response.Write(AProvider.AcquireHints());
}
</script>
