namespace Cfdi.Core.Modelo;

/// <summary>
/// Un CFDI tipo "P" (Comprobante de Pago).
/// </summary>
public sealed record PagoDto(
    int Folio,
    string Serie,
    string FolioExterno,
    DateTime Fecha,
    string LugarExpedicion,
    EmisorDto Emisor,
    ReceptorDto Receptor,
    TotalesPagosDto Totales,
    IReadOnlyList<PagoIndividualDto> Pagos,
    string? UuidTimbrado = null,
    DateTime? FechaTimbrado = null,
    string? EstadoFiscal = null
);
