<%@ Page Language="C#" %>
<%-- A caller's page (CallerPageTests): the current URL, sanitized. --%>
<%= Zalneza.Common.Utils.WebUtilities.SanitizeURL() %>
