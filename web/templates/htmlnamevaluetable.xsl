<?xml version="1.0" encoding="utf-8"?>
<!--
  htmlnamevaluetable.xsl: label/value pairs of an edit template (HTMLNameValueTableTransformer;
  the journal narrative of an insert and of a discard). Datums whose display/output/@type is
  'none' are left out.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="no" encoding="utf-8"/>

  <xsl:template match="/">
    <table class="name-value">
      <xsl:for-each select="/template/data/datum[not(display/output/@type = 'none')]">
        <tr>
          <th><xsl:value-of select="display/label/memo"/></th>
          <td><xsl:value-of select="meta-info/value"/></td>
        </tr>
      </xsl:for-each>
    </table>
  </xsl:template>
</xsl:stylesheet>
