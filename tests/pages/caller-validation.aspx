<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.Specialized" %>
<%@ Import Namespace="Zalneza.Common.WebAppFramework" %>
<%-- A caller's page (CallerPageTests): whether the posted note, code and label pass gadget.xml's validation. --%>
<script runat="server">
class Gadget : DataHandlerTemplate
{
	protected override void Populate(NameValueCollection Data)
	{
		foreach (string AName in new[] { "note", "code", "label" })
			if (Data[AName] != null) AssignTemplateValue(AName, Data[AName]);
	}

	public bool Valid() { return IsValid(); }
}

void Page_Load(object sender, EventArgs e)
{
	using (Gadget AGadget = new Gadget()) Response.Write(AGadget.Valid());
}
</script>
