<?xml version="1.0" encoding="utf-8"?>
<!--
  htmlsearchbox.xsl: the filter form of a list template (HTMLSearchBoxTransformer).
  One text input per filter datum (@filterable='true', display/filter/@type not '' or 'none'),
  named {request-filter-namespace}{@name}, holding the stored filter (meta-info/value); a select
  (empty choice first) where the list supplies the collection of that name (OptionList's filter-module_id).
  Date/datetime filters get two inputs, {ns}{name}_begin and {ns}{name}_end.
  Posting it to the list page replaces the stored filters and goes back to page 1.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="no" encoding="utf-8"/>

  <xsl:param name="request-params-redirect" select="'redirect'"/>
  <xsl:param name="request-filter-namespace" select="'filter-'"/>

  <xsl:template match="/">
    <xsl:variable name="filters" select="/template/data/datum[@filterable = 'true' and display/filter/@type != 'none' and display/filter/@type != '']"/>
    <xsl:if test="$filters">
      <form method="post" action="" class="search">
        <xsl:for-each select="$filters">
          <xsl:variable name="field" select="concat($request-filter-namespace, @name)"/>
          <xsl:variable name="value" select="string(meta-info/value)"/>
          <label for="{$field}"><xsl:value-of select="display/label/memo"/></label>
          <xsl:text> </xsl:text>
          <xsl:choose>
            <xsl:when test="display/filter/@type = 'date' or display/filter/@type = 'datetime'">
              <input type="text" name="{$field}_begin" id="{$field}"/>
              <xsl:text> - </xsl:text>
              <input type="text" name="{$field}_end"/>
            </xsl:when>
            <xsl:when test="/template/data/collections/collection[@id = $field]">
              <select name="{$field}" id="{$field}">
                <option value=""></option>
                <xsl:for-each select="/template/data/collections/collection[@id = $field]/item">
                  <option value="{@value}"><xsl:if test="@value = $value"><xsl:attribute name="selected">selected</xsl:attribute></xsl:if><xsl:value-of select="memo"/></option>
                </xsl:for-each>
              </select>
            </xsl:when>
            <xsl:otherwise>
              <input type="text" name="{$field}" id="{$field}" value="{meta-info/value}"/>
            </xsl:otherwise>
          </xsl:choose>
          <xsl:text> </xsl:text>
        </xsl:for-each>
        <input type="submit" value="Filter"/>
      </form>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
