<?xml version="1.0" encoding="utf-8"?>
<!--
  htmlwhatchangedtable.xsl: the datums of an edit template whose meta-info/value differs from
  meta-info/previous-value (HTMLWhatChangedTableTransformer; journal narrative of a modify).
  One row per change: label, previous value, new value.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="no" encoding="utf-8"/>

  <xsl:template match="/">
    <table class="what-changed">
      <tr><th>Field</th><th>Previous value</th><th>New value</th></tr>
      <xsl:for-each select="/template/data/datum[not(display/output/@type = 'none') and string(meta-info/value) != string(meta-info/previous-value)]">
        <tr>
          <th><xsl:value-of select="display/label/memo"/></th>
          <td class="previous"><xsl:value-of select="meta-info/previous-value"/></td>
          <td class="new"><xsl:value-of select="meta-info/value"/></td>
        </tr>
      </xsl:for-each>
    </table>
  </xsl:template>
</xsl:stylesheet>
