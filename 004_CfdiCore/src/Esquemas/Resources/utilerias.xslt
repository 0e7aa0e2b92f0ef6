<?xml version="1.0" encoding="UTF-8"?>
<!-- Utilerías de la cadena original (SAT): cada dato va precedido de "|", con sus espacios normalizados;
     un dato opcional ausente no se escribe. -->
<xsl:stylesheet version="2.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <!-- Manejador de datos requeridos -->
  <xsl:template name="Requerido">
    <xsl:param name="valor"/>|<xsl:call-template name="ManejaEspacios"><xsl:with-param name="s" select="$valor"/></xsl:call-template>
  </xsl:template>
  <!-- Manejador de datos opcionales -->
  <xsl:template name="Opcional">
    <xsl:param name="valor"/>
    <xsl:if test="$valor">|<xsl:call-template name="ManejaEspacios"><xsl:with-param name="s" select="$valor"/></xsl:call-template></xsl:if>
  </xsl:template>
  <!-- Normalizador de espacios en blanco -->
  <xsl:template name="ManejaEspacios">
    <xsl:param name="s"/>
    <xsl:value-of select="normalize-space(string($s))"/>
  </xsl:template>
</xsl:stylesheet>
