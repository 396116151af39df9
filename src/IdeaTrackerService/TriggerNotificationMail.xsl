<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:template match="/Mail">
    <html>
      <body>
        <p><xsl:value-of select="Title" /></p>
        <h2><xsl:value-of select="IdeaTitle" /></h2>
        <p><xsl:value-of select="IdeaDescription" /></p>
        <p><xsl:value-of select="Reason" /></p>
        <p><xsl:value-of select="ref" /></p>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
