<?xml version="1.0" encoding="utf-8"?>
<!-- Shows the main entries of an e-prescription bundle (FHIR XML) as a plain HTML page. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:f="http://hl7.org/fhir" exclude-result-prefixes="f">
  <xsl:output method="html" encoding="utf-8" indent="yes" />

  <xsl:template match="/">
    <html>
      <head>
        <meta charset="utf-8" />
        <style>body { font-family: Arial, sans-serif; font-size: 13px; } th { text-align: left; padding-right: 12px; vertical-align: top; }</style>
      </head>
      <body>
        <xsl:variable name="bundle" select="//f:Bundle[1]" />
        <h3>E-Rezept <xsl:value-of select="$bundle/f:identifier/f:value/@value" /></h3>
        <table>
          <tr><th>Ausgestellt am</th><td><xsl:value-of select="//f:MedicationRequest/f:authoredOn/@value" /></td></tr>
          <xsl:for-each select="//f:Patient">
            <tr><th>Patient</th><td><xsl:value-of select="f:name/f:given/@value" /><xsl:text> </xsl:text><xsl:value-of select="f:name/f:family/@value" /></td></tr>
            <tr><th>Geburtsdatum</th><td><xsl:value-of select="f:birthDate/@value" /></td></tr>
            <tr><th>Versichertennummer</th><td><xsl:value-of select="f:identifier/f:value/@value" /></td></tr>
          </xsl:for-each>
          <xsl:for-each select="//f:Medication">
            <tr><th>Arzneimittel</th><td><xsl:value-of select="f:code/f:text/@value" /><xsl:text> </xsl:text><xsl:value-of select="f:code/f:coding/f:display/@value" /></td></tr>
            <tr><th>PZN</th><td><xsl:value-of select="f:code/f:coding[f:system/@value='http://fhir.de/CodeSystem/ifa/pzn']/f:code/@value" /></td></tr>
          </xsl:for-each>
          <xsl:for-each select="//f:MedicationRequest">
            <tr><th>Anzahl</th><td><xsl:value-of select="f:dispenseRequest/f:quantity/f:value/@value" /></td></tr>
            <tr><th>Dosierung</th><td><xsl:value-of select="f:dosageInstruction/f:text/@value" /></td></tr>
          </xsl:for-each>
          <xsl:for-each select="//f:Practitioner">
            <tr><th>Arzt</th><td><xsl:value-of select="f:name/f:prefix/@value" /><xsl:text> </xsl:text><xsl:value-of select="f:name/f:given/@value" /><xsl:text> </xsl:text><xsl:value-of select="f:name/f:family/@value" /></td></tr>
          </xsl:for-each>
          <xsl:for-each select="//f:Organization">
            <tr><th>Betriebsstätte</th><td><xsl:value-of select="f:name/@value" /></td></tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
