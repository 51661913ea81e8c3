<?xml version="1.0" encoding="utf-8"?>
<!--
  htmlform.xsl: the edit form of a template (HTMLFormTransformer).
  Each field posts back under its datum/@name with the current meta-info/value.
  display/input/@type: hidden, text, textarea, select, checkbox, none (not shown).
  Boolean datums (meta-info/type bool/boolean) get a True/False select, so "False" can be posted.
  A datum with a collection of the same @id gets a select of that collection's items.
  A checklist datum gets a checkbox per item of that collection, named {@name}-values:{item value},
  checked when the collection {@name}-values holds the value; an item of value '_' is a group heading.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="no" encoding="utf-8"/>

  <xsl:param name="request-params-redirect" select="'redirect'"/>

  <xsl:template match="/">
    <xsl:apply-templates select="template"/>
  </xsl:template>

  <xsl:template match="template">
    <form method="post" action="" class="edit-form" id="form-{meta-info/type}">
      <xsl:if test="data/datum[validation/*[@passed = 'false']]">
        <ul class="errors">
          <xsl:for-each select="data/datum[validation/*[@passed = 'false']]">
            <li class="error" id="error-{@name}">
              <xsl:value-of select="display/label/memo"/>
              <xsl:text> is not valid</xsl:text>
              <xsl:for-each select="validation/appendix[@passed = 'false']">
                <xsl:text>: </xsl:text>
                <xsl:value-of select="memo"/>
              </xsl:for-each>
            </li>
          </xsl:for-each>
        </ul>
      </xsl:if>

      <xsl:if test="string($request-params-redirect) != '' and string(activities/@redirect) != ''">
        <input type="hidden" name="{$request-params-redirect}" value="{activities/@redirect}"/>
      </xsl:if>

      <xsl:for-each select="data/datum[display/input/@type = 'hidden']">
        <input type="hidden" name="{@name}" value="{meta-info/value}"/>
      </xsl:for-each>

      <table class="form">
        <xsl:apply-templates select="data/datum[display/input/@type != 'hidden' and display/input/@type != 'none' and display/input/@type != '']"/>
      </table>

      <p class="submit"><input type="submit" value="Save"/></p>
    </form>
  </xsl:template>

  <xsl:template match="datum">
    <xsl:variable name="name" select="@name"/>
    <xsl:variable name="value" select="string(meta-info/value)"/>
    <xsl:variable name="type" select="translate(meta-info/type, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')"/>
    <xsl:variable name="collection" select="/template/data/collections/collection[@id = $name]"/>
    <tr class="field">
      <th><label for="field-{@name}"><xsl:value-of select="display/label/memo"/></label></th>
      <td>
        <xsl:choose>
          <xsl:when test="$type = 'bool' or $type = 'boolean' or display/input/@type = 'checkbox'">
            <select name="{@name}" id="field-{@name}">
              <option value="True">
                <xsl:if test="translate($value, 'TRUE', 'true') = 'true'"><xsl:attribute name="selected">selected</xsl:attribute></xsl:if>
                <xsl:text>True</xsl:text>
              </option>
              <option value="False">
                <xsl:if test="translate($value, 'FALSE', 'false') = 'false'"><xsl:attribute name="selected">selected</xsl:attribute></xsl:if>
                <xsl:text>False</xsl:text>
              </option>
            </select>
          </xsl:when>
          <xsl:when test="display/input/@type = 'checklist'">
            <xsl:for-each select="$collection/item">
              <xsl:choose>
                <xsl:when test="@value = '_'"><strong class="group"><xsl:value-of select="memo"/></strong><br/></xsl:when>
                <xsl:otherwise>
                  <label><input type="checkbox" name="{$name}-values:{@value}" value="{@value}">
                    <xsl:if test="/template/data/collections/collection[@id = concat($name, '-values')]/item[@value = current()/@value]"><xsl:attribute name="checked">checked</xsl:attribute></xsl:if>
                  </input><xsl:value-of select="memo"/></label><br/>
                </xsl:otherwise>
              </xsl:choose>
            </xsl:for-each>
          </xsl:when>
          <xsl:when test="$collection">
            <select name="{@name}" id="field-{@name}">
              <xsl:if test="$value != '' and not($collection/item[@value = $value])">
                <option value="{$value}" selected="selected"><xsl:value-of select="$value"/></option>
              </xsl:if>
              <xsl:for-each select="$collection/item">
                <option value="{@value}">
                  <xsl:if test="@value = $value"><xsl:attribute name="selected">selected</xsl:attribute></xsl:if>
                  <xsl:value-of select="memo"/>
                </option>
              </xsl:for-each>
            </select>
          </xsl:when>
          <xsl:when test="display/input/@type = 'textarea'">
            <textarea name="{@name}" id="field-{@name}" rows="4" cols="40"><xsl:value-of select="$value"/></textarea>
          </xsl:when>
          <xsl:otherwise>
            <input type="text" name="{@name}" id="field-{@name}" value="{$value}">
              <xsl:if test="number(display/input/@length-or-size) &gt; 0">
                <xsl:attribute name="maxlength"><xsl:value-of select="display/input/@length-or-size"/></xsl:attribute>
              </xsl:if>
            </input>
          </xsl:otherwise>
        </xsl:choose>
      </td>
    </tr>
  </xsl:template>
</xsl:stylesheet>
