<?xml version="1.0" encoding="utf-8"?>
<!--
  breadcrumbs.xsl: <crumbs><crumb url="...">text</crumb>...</crumbs> (BreadCrumbTransformer).
  Every crumb is a link <a class="crumb" href="{@url}">, separated by " > ".
  An empty document (no root element, no crumbs) gives no output.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="no" encoding="utf-8"/>

  <xsl:param name="request-params-redirect" select="'redirect'"/>

  <xsl:template match="/">
    <xsl:if test="crumbs/crumb">
      <div class="crumbs">
        <xsl:for-each select="crumbs/crumb">
          <xsl:if test="position() &gt; 1"><xsl:text> &gt; </xsl:text></xsl:if>
          <xsl:choose>
            <xsl:when test="string(@url) = ''">
              <span class="crumb"><xsl:value-of select="."/></span>
            </xsl:when>
            <xsl:otherwise>
              <a class="crumb" href="{@url}"><xsl:value-of select="."/></a>
            </xsl:otherwise>
          </xsl:choose>
        </xsl:for-each>
      </div>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
