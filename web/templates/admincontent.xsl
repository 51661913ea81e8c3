<?xml version="1.0" encoding="utf-8"?>
<!--
  admincontent.xsl: the menu, applied to the permissions document (AdminContentTransformer,
  rendered through the security handler).
  <permissions><module namespace="" page=""><title/><options><option page="" encoded-type="" visible="True"><title/></option></options>
  <recents><recent url=""><title/></recent></recents></module></permissions>
  option/@visible comes from bool.ToString(), so it is "True"/"False"; compared case-blind.
  Undoables are the visible options of module[@namespace='UNDO'].
  A document without modules (signed out, or no root at all) gives no output.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="no" encoding="utf-8"/>

  <xsl:param name="secure-doc-url" select="''"/>
  <xsl:param name="request-params-type" select="'type'"/>
  <xsl:param name="request-params-identity" select="'id'"/>
  <xsl:param name="request-params-redirect" select="'redirect'"/>
  <xsl:param name="filter-namespace" select="''"/>
  <xsl:param name="redirect" select="''"/>
  <xsl:param name="icon-suffix" select="''"/>

  <xsl:template match="/">
    <xsl:if test="permissions/module">
      <div class="menu">
        <xsl:apply-templates select="permissions/module"/>
      </div>
    </xsl:if>
  </xsl:template>

  <xsl:template match="module">
    <div class="module" id="module-{@namespace}">
      <h3 class="module-title"><xsl:value-of select="title"/></h3>
      <xsl:variable name="class">
        <xsl:choose>
          <xsl:when test="@namespace = 'UNDO'">undoable</xsl:when>
          <xsl:otherwise>option</xsl:otherwise>
        </xsl:choose>
      </xsl:variable>
      <xsl:if test="options/option[translate(@visible, 'TRUE', 'true') = 'true']">
        <ul class="{$class}s">
          <xsl:for-each select="options/option[translate(@visible, 'TRUE', 'true') = 'true']">
            <li><xsl:apply-templates select="." mode="link"><xsl:with-param name="class" select="$class"/></xsl:apply-templates></li>
          </xsl:for-each>
        </ul>
      </xsl:if>
      <xsl:if test="recents/recent">
        <ul class="recents">
          <xsl:for-each select="recents/recent">
            <li><a class="recent" href="{@url}"><xsl:value-of select="title"/></a></li>
          </xsl:for-each>
        </ul>
      </xsl:if>
    </div>
  </xsl:template>

  <xsl:template match="option" mode="link">
    <xsl:param name="class"/>
    <!-- an undoable carries Encode(user_action_id), which the undo page reads under the identity parameter -->
    <xsl:variable name="param">
      <xsl:choose>
        <xsl:when test="$class = 'undoable'"><xsl:value-of select="$request-params-identity"/></xsl:when>
        <xsl:otherwise><xsl:value-of select="$request-params-type"/></xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <a class="{$class}" id="option-{@name}" href="{$secure-doc-url}{@page}?{$param}={@encoded-type}"><xsl:value-of select="title"/></a>
  </xsl:template>
</xsl:stylesheet>
