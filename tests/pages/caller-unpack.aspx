<%@ Page Language="C#" %>
<%-- A caller's page (CallerPageTests): whether the action of the given key unpacks. --%>
<% using (var AnAction = new Zalneza.Common.WebAppFramework.Action()) Response.Write(AnAction.UnPack(Request["key"])); %>
