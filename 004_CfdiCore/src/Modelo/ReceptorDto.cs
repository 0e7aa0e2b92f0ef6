namespace Cfdi.Core.Modelo;

/// <summary>
/// Representa los datos fiscales del receptor de un CFDI.
/// </summary>
public sealed record ReceptorDto(
    string Rfc,
    string Nombre,
    string DomicilioFiscalReceptor,
    string RegimenFiscalReceptor,
    string ResidenciaFiscal = "",
    string NumRegIdTrib = "");
