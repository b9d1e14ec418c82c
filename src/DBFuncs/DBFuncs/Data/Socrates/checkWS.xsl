<?xml version="1.0" encoding="utf-8"?>
<!-- Filtro del mensaje checkWSSoc: copia la entrada tal cual -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <xsl:copy-of select="."/>
  </xsl:template>
</xsl:stylesheet>
