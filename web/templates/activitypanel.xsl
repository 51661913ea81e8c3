<?xml version="1.0" encoding="utf-8"?>
<!--
  activitypanel.xsl: links to the activities of a template (ActivityPanelTransformer).
  Shown: activity[@viewable='true' and @permissible='true' and @data-type=''] other than the
  current one. view -> list page; insert -> insert/modify page (+redirect); modify -> the same
  page with the identity; discard -> discard page with the identity (+redirect-on-discard).
  modify/discard need every identity/@datum filled and are not offered while inserting.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="no" encoding="utf-8"/>

  <xsl:param name="secure-doc-url" select="''"/>
  <xsl:param name="request-params-type" select="'type'"/>
  <xsl:param name="request-params-identity" select="'id'"/>
  <xsl:param name="request-params-second-identity" select="'id2'"/>
  <xsl:param name="request-params-third-identity" select="'id3'"/>
  <xsl:param name="request-params-redirect" select="'redirect'"/>
  <xsl:param name="request-params-page" select="'page'"/>
  <xsl:param name="request-params-sort" select="'sort'"/>
  <xsl:param name="filter-namespace" select="''"/>
  <xsl:param name="redirect" select="''"/>
  <xsl:param name="redirect-on-discard" select="''"/>
  <xsl:param name="redirect-generic" select="''"/>
  <xsl:param name="default-list-page" select="''"/>
  <xsl:param name="default-insert-modify-page" select="''"/>
  <xsl:param name="default-discard-page" select="''"/>
  <xsl:param name="default-report-page" select="''"/>
  <xsl:param name="button-suffix" select="''"/>

  <xsl:variable name="encoded-type" select="string(/template/meta-info/encoded-type)"/>
  <xsl:variable name="current" select="string(/template/activities/@current-activity)"/>

  <xsl:template match="/">
    <xsl:variable name="activities" select="/template/activities/activity[@viewable = 'true' and @permissible = 'true' and @data-type = '' and @type != $current and not((@type = 'modify' or @type = 'discard') and ($current = 'insert' or not(identities/identity) or identities/identity[@datum = '']))]"/>
    <xsl:if test="$activities">
      <ul class="activities">
        <xsl:apply-templates select="$activities"/>
      </ul>
    </xsl:if>
  </xsl:template>

  <xsl:template match="activity">
    <xsl:variable name="ids">
      <xsl:for-each select="identities/identity">
        <xsl:text>&amp;</xsl:text>
        <xsl:choose>
          <xsl:when test="position() = 1"><xsl:value-of select="$request-params-identity"/></xsl:when>
          <xsl:when test="position() = 2"><xsl:value-of select="$request-params-second-identity"/></xsl:when>
          <xsl:otherwise><xsl:value-of select="$request-params-third-identity"/></xsl:otherwise>
        </xsl:choose>
        <xsl:text>=</xsl:text>
        <xsl:value-of select="@datum"/>
      </xsl:for-each>
    </xsl:variable>
    <xsl:variable name="page">
      <xsl:choose>
        <xsl:when test="@type = 'view'"><xsl:value-of select="$default-list-page"/></xsl:when>
        <xsl:when test="@type = 'discard'"><xsl:value-of select="$default-discard-page"/></xsl:when>
        <xsl:otherwise><xsl:value-of select="$default-insert-modify-page"/></xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <xsl:variable name="back">
      <xsl:choose>
        <xsl:when test="@type = 'insert'"><xsl:value-of select="concat('&amp;', $request-params-redirect, '=', $redirect)"/></xsl:when>
        <xsl:when test="@type = 'discard'"><xsl:value-of select="concat('&amp;', $request-params-redirect, '=', $redirect-on-discard)"/></xsl:when>
      </xsl:choose>
    </xsl:variable>
    <li><a class="activity {@type}" href="{$secure-doc-url}{$page}?{$request-params-type}={$encoded-type}{$ids}{$back}"><xsl:value-of select="memo"/></a></li>
  </xsl:template>
</xsl:stylesheet>
