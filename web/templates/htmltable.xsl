<?xml version="1.0" encoding="utf-8"?>
<!--
  htmltable.xsl: a plain table of a template (HTMLTableTransformer, no parameters).
  With list items: one column per columnable datum, one row per item (no links).
  Without: label/value pairs of the datums.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="no" encoding="utf-8"/>

  <xsl:template match="/">
    <xsl:variable name="columns" select="/template/data/datum[@columnable = 'true']"/>
    <table class="table">
      <xsl:choose>
        <xsl:when test="/template/list/items/item">
          <tr>
            <xsl:for-each select="$columns">
              <th><xsl:value-of select="display/label/memo"/></th>
            </xsl:for-each>
          </tr>
          <xsl:for-each select="/template/list/items/item">
            <xsl:variable name="item" select="."/>
            <tr>
              <xsl:for-each select="$columns">
                <td><xsl:value-of select="$item/datum[@key = current()/@name]/@value"/></td>
              </xsl:for-each>
            </tr>
          </xsl:for-each>
        </xsl:when>
        <xsl:otherwise>
          <xsl:for-each select="/template/data/datum[not(display/output/@type = 'none')]">
            <tr>
              <th><xsl:value-of select="display/label/memo"/></th>
              <td><xsl:value-of select="meta-info/value"/></td>
            </tr>
          </xsl:for-each>
        </xsl:otherwise>
      </xsl:choose>
    </table>
  </xsl:template>
</xsl:stylesheet>
