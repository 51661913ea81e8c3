<?xml version="1.0" encoding="utf-8"?>
<!--
  htmlcolumnarlist.xsl: the list of a list template (HTMLColumnarListTransformer).
  Columns = data/datum[@columnable='true'] in document order; rows = list/items/item,
  cell value = item/datum[@key = column name]/@value, a link when that item/datum has a @url.
  current-page-url is the sanitized URL (sort, page and listview removed); it carries a '?'
  only when some other parameter is left, so the next parameter is joined with '&' or '?'.
  Sort links carry the raw datum/@name (the sort adapter compares raw names).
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
  <xsl:param name="current-page-url" select="''"/>
  <xsl:param name="default-list-page" select="''"/>
  <xsl:param name="default-insert-modify-page" select="''"/>
  <xsl:param name="default-discard-page" select="''"/>
  <xsl:param name="default-report-page" select="''"/>
  <xsl:param name="button-suffix" select="''"/>
  <xsl:param name="icon-suffix" select="''"/>
  <xsl:param name="items-per-page" select="'10'"/>
  <xsl:param name="visible-page-count" select="'10'"/>

  <xsl:variable name="sep">
    <xsl:choose>
      <xsl:when test="contains($current-page-url, '?')">&amp;</xsl:when>
      <xsl:otherwise>?</xsl:otherwise>
    </xsl:choose>
  </xsl:variable>

  <xsl:variable name="encoded-type" select="string(/template/meta-info/encoded-type)"/>

  <xsl:template match="/">
    <xsl:apply-templates select="template"/>
  </xsl:template>

  <xsl:template match="template">
    <xsl:variable name="columns" select="data/datum[@columnable = 'true']"/>
    <div class="list" id="list-{meta-info/type}">
      <p class="actions">
        <a class="add" href="{$secure-doc-url}{$default-insert-modify-page}?{$request-params-type}={$encoded-type}&amp;{$request-params-redirect}={$redirect}">Add</a>
      </p>
      <table class="list">
        <tr class="header">
          <xsl:for-each select="$columns">
            <th><a class="sort" href="{$current-page-url}{$sep}{$request-params-sort}={@name}"><xsl:value-of select="display/label/memo"/></a></th>
          </xsl:for-each>
          <th class="discard"></th>
        </tr>
        <xsl:for-each select="list/items/item">
          <xsl:variable name="item" select="."/>
          <xsl:variable name="identity" select="string(datum[@encoded-identity != ''][1]/@encoded-identity)"/>
          <tr class="row">
            <xsl:for-each select="$columns">
              <xsl:variable name="cell" select="$item/datum[@key = current()/@name]"/>
              <td>
                <xsl:if test="string($cell/@inline-style) != ''">
                  <xsl:attribute name="style"><xsl:value-of select="$cell/@inline-style"/></xsl:attribute>
                </xsl:if>
                <xsl:choose>
                  <xsl:when test="string($cell/@url) != ''">
                    <a class="modify" href="{$cell/@url}"><xsl:value-of select="$cell/@value"/></a>
                  </xsl:when>
                  <xsl:otherwise><xsl:value-of select="$cell/@value"/></xsl:otherwise>
                </xsl:choose>
              </td>
            </xsl:for-each>
            <td class="discard">
              <xsl:if test="$identity != ''">
                <a class="discard" href="{$secure-doc-url}{$default-discard-page}?{$request-params-type}={$encoded-type}&amp;{$request-params-identity}={$identity}&amp;{$request-params-redirect}={$redirect}">Discard</a>
              </xsl:if>
            </td>
          </tr>
        </xsl:for-each>
        <xsl:if test="not(list/items/item)">
          <tr class="empty"><td colspan="{count($columns) + 1}">No items.</td></tr>
        </xsl:if>
      </table>
      <xsl:call-template name="pages"/>
    </div>
  </xsl:template>

  <!-- Page links 1..N; the current page is a span, the others are links. -->
  <xsl:template name="pages">
    <xsl:variable name="count" select="number(/template/list/@record-count)"/>
    <xsl:variable name="per" select="number($items-per-page)"/>
    <xsl:variable name="total">
      <xsl:choose>
        <xsl:when test="$count &gt; 0 and $per &gt; 0"><xsl:value-of select="ceiling($count div $per)"/></xsl:when>
        <xsl:otherwise>1</xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <div class="pages">
      <xsl:call-template name="page-link">
        <xsl:with-param name="n" select="1"/>
        <xsl:with-param name="total" select="number($total)"/>
        <xsl:with-param name="current" select="number(/template/list/@current-page)"/>
      </xsl:call-template>
    </div>
  </xsl:template>

  <xsl:template name="page-link">
    <xsl:param name="n"/>
    <xsl:param name="total"/>
    <xsl:param name="current"/>
    <xsl:if test="$n &lt;= $total">
      <xsl:if test="$n &gt; 1"><xsl:text> </xsl:text></xsl:if>
      <xsl:choose>
        <xsl:when test="$n = $current">
          <span class="current-page"><xsl:value-of select="$n"/></span>
        </xsl:when>
        <xsl:otherwise>
          <a class="page" href="{$current-page-url}{$sep}{$request-params-page}={$n}"><xsl:value-of select="$n"/></a>
        </xsl:otherwise>
      </xsl:choose>
      <xsl:call-template name="page-link">
        <xsl:with-param name="n" select="$n + 1"/>
        <xsl:with-param name="total" select="$total"/>
        <xsl:with-param name="current" select="$current"/>
      </xsl:call-template>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
