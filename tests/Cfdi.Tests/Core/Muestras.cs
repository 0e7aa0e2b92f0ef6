using Cfdi.Core.Modelo;

namespace Cfdi.Tests.Core;

/// <summary>Comprobantes de prueba que cuadran; cada prueba rompe lo que necesita con <c>with</c>.</summary>
internal static class Muestras
{
    internal static readonly EmisorDto Emisor = new("EKU9003173C9", "ESCUELA KEMPER URGATE", "601");
    internal static readonly ReceptorDto Receptor = new("XOJI740919U48", "INGRID XODAR JIMENEZ", "76028", "612");

    internal static ImpuestoDto Iva(decimal baseImp) => new("002", "Tasa", 0.16m, baseImp, Math.Round(baseImp * 0.16m, 2));

    internal static FacturaDto Factura(DateTime? fecha = null)
    {
        var concepto = new ConceptoDto("43211503", "H87", 2m, "COMPUTADORA PORTATIL", 500m, 1000m, 0m, "02",
            [Iva(1000m)], []);
        return new FacturaDto(
            Folio: 101, Serie: "A", FolioExterno: "101", Fecha: fecha ?? new DateTime(2026, 12, 14, 10, 0, 0),
            TipoDeComprobante: "I", FormaPago: "03", MetodoPago: "PUE", CondicionesDePago: null,
            Moneda: "MXN", TipoCambio: null, SubTotal: 1000m, Descuento: 0m, Total: 1160m,
            LugarExpedicion: "42501", Exportacion: "01", UsoCFDI: "G03",
            Emisor: Emisor, Receptor: Receptor, Conceptos: [concepto],
            Impuestos: new ImpuestosComprobanteDto(160m, 0m, [Iva(1000m)], []));
    }

    internal static PagoDto Pago()
    {
        var dr = new DocumentoRelacionadoDto("0F6A1D3C-5B2E-4C7A-9E11-3D2B7A6C9F01", "MXN", 1m, 1,
            ImpSaldoAnt: 1160m, ImpPagado: 1160m, ImpSaldoInsoluto: 0m, ObjetoImpDR: "02",
            TrasladosDR: [new ImpuestoDto("002", "Tasa", 0.16m, 1000m, 160m)], RetencionesDR: []);
        var pago = new PagoIndividualDto(new DateTime(2026, 12, 14, 9, 0, 0), "03", "MXN", 1m, 1160m,
            null, null, null, null, null, null, null, null, null, null, [dr]);
        return new PagoDto(201, "P", "201", new DateTime(2026, 12, 14, 10, 0, 0), "42501", Emisor, Receptor,
            new TotalesPagosDto(1160m, 1000m, 160m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m), [pago]);
    }
}
