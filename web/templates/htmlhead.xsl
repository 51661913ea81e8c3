<?xml version="1.0" encoding="utf-8"?>
<!--
  htmlhead.xsl: contents of <head> for any template (HTMLHeadTransformer, via AcquireHTMLHead()).
  Output: <title>{meta-info/name}</title><style>...</style> (no <head> element, no refresh).
  session-timeout and current-year arrive as numbers, the rest as strings; all are optional here.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="no" encoding="utf-8"/>

  <xsl:param name="session-timeout" select="0"/>
  <xsl:param name="secure-doc-url" select="''"/>
  <xsl:param name="page-user-logout" select="''"/>
  <xsl:param name="current-year" select="''"/>

  <xsl:template match="/">
    <title><xsl:value-of select="/template/meta-info/name"/></title>
    <style type="text/css">body{font-family:sans-serif}table{border-collapse:collapse}td,th{border:1px solid #ccc;padding:2px 6px}.error{color:#c00}</style>
  </xsl:template>
</xsl:stylesheet>
