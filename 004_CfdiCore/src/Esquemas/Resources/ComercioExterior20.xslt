<?xml version="1.0" encoding="UTF-8"?>
<!-- Cadena original del complemento de comercio exterior 2.0 (SAT). -->
<xsl:stylesheet version="2.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:cce20="http://www.sat.gob.mx/ComercioExterior20">
  <xsl:template match="cce20:ComercioExterior">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Version"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@MotivoTraslado"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ClaveDePedimento"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@CertificadoOrigen"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumCertificadoOrigen"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumeroExportadorConfiable"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Incoterm"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Observaciones"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoCambioUSD"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TotalUSD"/></xsl:call-template>
    <xsl:for-each select="./cce20:Emisor">
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Curp"/></xsl:call-template>
      <xsl:for-each select="./cce20:Domicilio">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Calle"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumeroExterior"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumeroInterior"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Colonia"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Localidad"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Referencia"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Municipio"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Estado"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Pais"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@CodigoPostal"/></xsl:call-template>
      </xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="./cce20:Propietario">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NumRegIdTrib"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ResidenciaFiscal"/></xsl:call-template>
    </xsl:for-each>
    <xsl:for-each select="./cce20:Receptor">
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumRegIdTrib"/></xsl:call-template>
      <xsl:for-each select="./cce20:Domicilio">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Calle"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumeroExterior"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumeroInterior"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Colonia"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Localidad"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Referencia"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Municipio"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Estado"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Pais"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@CodigoPostal"/></xsl:call-template>
      </xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="./cce20:Destinatario">
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumRegIdTrib"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Nombre"/></xsl:call-template>
      <xsl:for-each select="./cce20:Domicilio">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Calle"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumeroExterior"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumeroInterior"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Colonia"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Localidad"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Referencia"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Municipio"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Estado"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Pais"/></xsl:call-template>
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@CodigoPostal"/></xsl:call-template>
      </xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="./cce20:Mercancias/cce20:Mercancia">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NoIdentificacion"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@FraccionArancelaria"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CantidadAduana"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@UnidadAduana"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@ValorUnitarioAduana"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ValorDolares"/></xsl:call-template>
      <xsl:for-each select="./cce20:DescripcionesEspecificas">
        <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Marca"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Modelo"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@SubModelo"/></xsl:call-template>
        <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumeroSerie"/></xsl:call-template>
      </xsl:for-each>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
