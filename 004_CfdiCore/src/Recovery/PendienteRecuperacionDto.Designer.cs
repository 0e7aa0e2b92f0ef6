#pragma warning disable 1591

namespace Cfdi.Core.Recovery {
  public sealed record PendienteRecuperacionDto {
  
    public PendienteRecuperacionDto(string Rfc, Cfdi.Core.Modelo.TipoComprobante Tipo, int Folio, string Uuid, string RutaXmlTimbrado, string MensajeOriginal, System.DateTime FechaFalla) {
      this.Rfc = Rfc;
      this.Tipo = Tipo;
      this.Folio = Folio;
      this.Uuid = Uuid;
      this.RutaXmlTimbrado = RutaXmlTimbrado;
      this.MensajeOriginal = MensajeOriginal;
      this.FechaFalla = FechaFalla;
    }
  
    public string Rfc {
      get;
      init;
    }
  
    public Cfdi.Core.Modelo.TipoComprobante Tipo {
      get;
      init;
    }
  
    public int Folio {
      get;
      init;
    }
  
    public string Uuid {
      get;
      init;
    }
  
    public string RutaXmlTimbrado {
      get;
      init;
    }
  
    public string MensajeOriginal {
      get;
      init;
    }
  
    public System.DateTime FechaFalla {
      get;
      init;
    }
  
    public void Deconstruct(out string Rfc, out Cfdi.Core.Modelo.TipoComprobante Tipo, out int Folio, out string Uuid, out string RutaXmlTimbrado, out string MensajeOriginal, out System.DateTime FechaFalla) {
      Rfc = this.Rfc;
      Tipo = this.Tipo;
      Folio = this.Folio;
      Uuid = this.Uuid;
      RutaXmlTimbrado = this.RutaXmlTimbrado;
      MensajeOriginal = this.MensajeOriginal;
      FechaFalla = this.FechaFalla;
    }
  }
}
