/*
 * Maps one payment header DataRow and its related-document rows into a PagoDto with a single
 * PagoIndividualDto, without opening any connection. DesdeRows reads the header and maps each
 * related-document row through DesdeRowDocumentoRelacionado, which prorates the origin invoice's
 * taxes via ConstruirImpuestosDr. It then derives the payment amount from those documents,
 * aggregates their taxes with AgregarImpuestosP and computes totals with CalcularTotales, so
 * totals depend on the taxes and the taxes on the documents. Every column read goes through
 * LeerObjeto, so a missing column behaves like a NULL cell, and each Leer* helper decides whether
 * that throws or yields a default. Money amounts are rounded to 2 decimals with AwayFromZero after
 * each sum or proration.
 */
using System.Data;
using Cfdi.Core.Modelo;
using Cfdi.Core.Texto;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Convierte la fila del cabecero de un pago y las filas de sus documentos relacionados en los
/// DTOs del dominio (<see cref="PagoDto"/>, <see cref="DocumentoRelacionadoDto"/>).
/// Función pura (no abre conexiones).
/// </summary>
public static class MapeoPago
{
    /// <summary>
    /// Required columns (emitter and receiver RFC, names and regimes, lugar_expedicion,
    /// domicilio_fiscal_receptor, forma_pago, monedaP, folio, fecha_pago, fecha_documento) throw
    /// InvalidOperationException when missing or NULL. An empty documentosRelacionados list gives
    /// Monto 0, no ImpuestosP and all tax totals zero.
    /// </summary>
    public static PagoDto DesdeRows(
        DataRow cabecero,
        IReadOnlyList<DataRow> documentosRelacionados)
    {
        ArgumentNullException.ThrowIfNull(cabecero, nameof(cabecero));
        ArgumentNullException.ThrowIfNull(documentosRelacionados, nameof(documentosRelacionados));

        // Only the name is normalized through TextoSat; RFC and regime are just right-trimmed by
        // LeerString.
        var emisor = new EmisorDto(
            Rfc: LeerString(cabecero, "RFC_emisor"),
            Nombre: TextoSat.NormalizarTextoLibre(LeerString(cabecero, "nombre_emisor")),
            RegimenFiscal: LeerString(cabecero, "regimen_fiscal_emisor"));

        var lugarExpedicion = LeerString(cabecero, "lugar_expedicion");
        var rfcReceptor = LeerString(cabecero, "RFC_receptor");
        var domicilioReceptor = LeerString(cabecero, "domicilio_fiscal_receptor");
        // Comparisons are exact and case-sensitive after trailing spaces are trimmed, so a
        // lower-case or left-padded RFC is not treated as generic.
        bool esExtranjero = rfcReceptor == "XEXX010101000";

        // Con RFC genérico (público en general o extranjero) el domicilio fiscal del receptor
        // es el lugar de expedición.
        bool rfcGenerico =
            rfcReceptor == "XAXX010101000" ||
            rfcReceptor == "XEXX010101000";

        // The value read from domicilio_fiscal_receptor is replaced here, but that column is still
        // required because LeerString already ran on it.
        if (rfcGenerico)
            domicilioReceptor = lugarExpedicion;

        // ResidenciaFiscal y NumRegIdTrib solo se informan para el receptor extranjero.
        string residenciaFiscalRec, numRegIdTribRec;
        if (esExtranjero)
        {
            // Missing or blank values become empty strings rather than null, matching the else
            // branch, so ReceptorDto gets non-null strings in both cases.
            residenciaFiscalRec = LeerStringNullable(cabecero, "pais_receptor_SAT") ?? "";
            numRegIdTribRec = LeerStringNullable(cabecero, "tax_id_receptor") ?? "";
        }
        else
        {
            residenciaFiscalRec = "";
            numRegIdTribRec = "";
        }

        var receptor = new ReceptorDto(
            Rfc: rfcReceptor,
            Nombre: TextoSat.NormalizarTextoLibre(LeerString(cabecero, "nombre_receptor")),
            DomicilioFiscalReceptor: domicilioReceptor,
            RegimenFiscalReceptor: LeerString(cabecero, "regimen_fiscal_receptor"),
            ResidenciaFiscal: residenciaFiscalRec,
            NumRegIdTrib: numRegIdTribRec);

        // Rows are mapped one by one; any exception in a row, such as a missing required column or
        // a non-positive origin total, aborts the whole mapping.
        var documentos = documentosRelacionados
            .Select(DesdeRowDocumentoRelacionado)
            .ToList();

        // Monto del pago = Σ(ImpPagado_i / EquivalenciaDR_i), redondeado a 2 decimales.
        var montoTotal = Math.Round(
            documentos.Sum(d => d.ImpPagado / (d.EquivalenciaDR ?? 1m)),
            2,
            MidpointRounding.AwayFromZero);

        // Monto is montoTotal: two documents with ImpPagado 1160.00 (EquivalenciaDR null, so 1)
        // and 500.00 (EquivalenciaDR 20) give 1160 + 25 = 1185.00. TipoCambioP becomes 1 when
        // tipo_cambio is NULL or absent, and blank optional strings become null.
        var pago = new PagoIndividualDto(
            FechaPago: LeerDateTime(cabecero, "fecha_pago"),
            FormaDePagoP: LeerString(cabecero, "forma_pago"),
            MonedaP: LeerString(cabecero, "monedaP"),
            TipoCambioP: LeerDecimalNullable(cabecero, "tipo_cambio") ?? 1m,
            Monto: montoTotal,
            NumOperacion: LeerStringNullable(cabecero, "numero_operacion"),
            RfcEmisorCtaOrd: LeerStringNullable(cabecero, "RFC_banco_ordenante"),
            NombreBancoOrdenante: TextoSat.NormalizarOpcional(LeerStringNullable(cabecero, "nombre_banco")),
            CtaOrdenante: LeerStringNullable(cabecero, "cuenta_ordenante"),
            RfcEmisorCtaBen: LeerStringNullable(cabecero, "RFC_banco_beneficiario"),
            CtaBeneficiario: LeerStringNullable(cabecero, "cuenta_beneficiario"),
            TipoCadenaPago: LeerStringNullable(cabecero, "tipo_cadena_pago"),
            CertificadoPago: LeerStringNullable(cabecero, "certificado_pago"),
            CadenaPago: LeerStringNullable(cabecero, "cadena_pago"),
            SelloPago: LeerStringNullable(cabecero, "sello_pago"),
            DocumentosRelacionados: documentos,
            ImpuestosP: AgregarImpuestosP(documentos));

        // Must run after pago is built, since it reads both TipoCambioP and the aggregated
        // ImpuestosP.
        var totales = CalcularTotales(montoTotal, pago);

        // Folio comes from the numeric documento column (0 if absent), while FolioExterno is the
        // required text column folio.
        return new PagoDto(
            Folio: LeerInt(cabecero, "documento"),
            Serie: LeerStringNullable(cabecero, "serie"),
            FolioExterno: LeerString(cabecero, "folio"),
            Fecha: LeerDateTime(cabecero, "fecha_documento"),
            LugarExpedicion: lugarExpedicion,
            Emisor: emisor,
            Receptor: receptor,
            Totales: totales,
            Pagos: [pago],
            UuidTimbrado: LeerStringNullable(cabecero, "fiscal"),
            FechaTimbrado: LeerDateTimeNullable(cabecero, "fecha_timbrado"),
            EstadoFiscal: LeerStringNullable(cabecero, "estado"));
    }

    /// <summary>
    /// Converts the payment total by multiplying by TipoCambioP and rounding; montoTotal 1185.00
    /// with TipoCambioP 17.5 gives 20737.50.
    /// </summary>
    internal static TotalesPagosDto CalcularTotales(decimal montoTotal, PagoIndividualDto pago)
    {
        var totalImporteMon = Math.Round(montoTotal * pago.TipoCambioP, 2, MidpointRounding.AwayFromZero);

        var imp = pago.ImpuestosP;

        // Without aggregated taxes only the converted payment total is filled and every tax total
        // is zero.
        if (imp is null)
        {
            return new TotalesPagosDto(
                totalImporteMon,
                0m, 0m,
                0m, 0m,
                0m, 0m,
                0m,
                0m, 0m, 0m);
        }

        var tipoCambio = pago.TipoCambioP;

        // Cada grupo se suma en la moneda del pago, se multiplica por el tipo de cambio y se
        // redondea a 2 decimales.
        decimal SumaBase(IEnumerable<ImpuestoDto> ts) =>
            Math.Round(ts.Sum(i => i.Base) * tipoCambio, 2, MidpointRounding.AwayFromZero);
        decimal SumaImporte(IEnumerable<ImpuestoDto> ts) =>
            Math.Round(ts.Sum(i => i.Importe) * tipoCambio, 2, MidpointRounding.AwayFromZero);

        // Only transfers with clave 002 are split by rate; transfers with other claves feed no
        // total. A rate stored as 0.160000 still matches 0.16 through TasaCercana.
        var trasladosIva = imp.TrasladosP.Where(i => i.Clave == "002").ToList();
        var iva16 = trasladosIva.Where(i => TasaCercana(i, 0.16m)).ToList();
        var iva8 = trasladosIva.Where(i => TasaCercana(i, 0.08m)).ToList();
        // An exempt line with null TasaOCuota fails TasaCercana and lands only in exento, which is
        // selected by TipoFactor alone; a line carrying rate 0 and factor Exento would match both
        // iva0 and exento.
        var iva0 = trasladosIva.Where(i => TasaCercana(i, 0.00m)).ToList();
        var exento = trasladosIva.Where(i =>
            string.Equals(i.TipoFactor, "Exento", StringComparison.OrdinalIgnoreCase)).ToList();

        // Retentions are totaled by clave alone, and only their importe is reported.
        var retencionesIva = imp.RetencionesP.Where(i => i.Clave == "002").ToList();
        var retencionesIsr = imp.RetencionesP.Where(i => i.Clave == "001").ToList();
        var retencionesIeps = imp.RetencionesP.Where(i => i.Clave == "003").ToList();

        return new TotalesPagosDto(
            totalImporteMon,
            SumaBase(iva16), SumaImporte(iva16),
            SumaBase(iva8), SumaImporte(iva8),
            SumaBase(iva0), SumaImporte(iva0),
            SumaBase(exento),
            SumaImporte(retencionesIva), SumaImporte(retencionesIsr), SumaImporte(retencionesIeps));
    }

    /// <summary>
    /// Maps one related-document row; the raised ImpSaldoAnt keeps ImpSaldoInsoluto from going
    /// negative, while the unadjusted rounded saldo is passed on as the last constructor argument.
    /// </summary>
    private static DocumentoRelacionadoDto DesdeRowDocumentoRelacionado(DataRow row)
    {
        var objetoImpDr = LeerString(row, "objeto_imp_dr");

        var drImporte = LeerDecimalNullable(row, "dr_importe") ?? 0m;
        Math.Round(drImporte, 2, MidpointRounding.AwayFromZero);

        var drRetencion = LeerDecimalNullable(row, "dr_retencion") ?? 0m;
        var drRetencionRedondeada = Math.Round(drRetencion, 2, MidpointRounding.AwayFromZero);

        var impSaldoAntOriginal = Math.Round(LeerDecimal(row, "imp_saldo_ant"), 2, MidpointRounding.AwayFromZero);
        var impPagado = Math.Round(LeerDecimal(row, "imp_pagado"), 2, MidpointRounding.AwayFromZero);
        // El saldo anterior nunca es menor que lo pagado.
        var impSaldoAnt = impSaldoAntOriginal < impPagado ? impPagado : impSaldoAntOriginal;
        // Example: imp_saldo_ant 900.00 and imp_pagado 1000.00 give ImpSaldoAnt 1000.00 and
        // ImpSaldoInsoluto 0.00.
        var saldoInsoluto = impSaldoAnt - impPagado;

        var xmlOrigen = LeerStringNullable(row, "xml_origen");
        LectorTrasladosFacturaOrigen.Resultado? origenParseado;
        try
        {
            // Parsear may receive null here; only FormatException is caught, so any other
            // exception from it propagates.
            origenParseado = LectorTrasladosFacturaOrigen.Parsear(xmlOrigen);
        }
        catch (FormatException)
        {
            // XML de origen mal formado: se continúa sin los impuestos de la factura origen.
            origenParseado = null;
        }

        // A derived value from the origin XML overrides the objeto_imp_dr column, which is
        // nonetheless required by LeerString.
        var objetoImpDrReal = origenParseado?.ObjetoImpDerivado ?? objetoImpDr;
        var (impuestosDr, impuestosRetDr, trasladosOrigen, drMontoOrigen) =
            ConstruirImpuestosDr(objetoImpDrReal, impPagado, drRetencionRedondeada, origenParseado);

        // Origin retentions, like TotalOrigen below, are only passed on when the effective value
        // is "02"; otherwise they are null.
        var retencionesOrigen = objetoImpDrReal == "02"
            ? origenParseado?.Retenciones
            : null;

        // EquivalenciaDR keeps 10 decimals and stays null when absent; DesdeRows and
        // AgregarImpuestosP treat null as 1.
        decimal? equivalenciaDR = LeerDecimalNullable(row, "equivalenciaDR") is decimal equivalencia
            ? Math.Round(equivalencia, 10, MidpointRounding.AwayFromZero)
            : null;

        // A missing uuid becomes an empty string, and NumParcialidad becomes 0 when absent.
        return new DocumentoRelacionadoDto(
            IdDocumento: LeerStringNullable(row, "uuid") ?? string.Empty,
            MonedaDR: LeerString(row, "monedaDR"),
            EquivalenciaDR: equivalenciaDR,
            NumParcialidad: LeerInt(row, "num_parcialidad"),
            ImpSaldoAnt: impSaldoAnt,
            ImpPagado: impPagado,
            ImpSaldoInsoluto: saldoInsoluto,
            ObjetoImpDR: objetoImpDrReal,
            TrasladosDR: impuestosDr,
            RetencionesDR: impuestosRetDr,
            Serie: LeerStringNullable(row, "serie_dr"),
            Folio: LeerStringNullable(row, "folio_dr"),
            TrasladosOrigen: trasladosOrigen,
            TotalOrigen: objetoImpDrReal == "02"
                ? drMontoOrigen
                : null,
            retencionesOrigen,
            origenParseado?.ObjetoImpDerivado,
            impSaldoAntOriginal);
    }

    /// <summary>
    /// Prorates the origin invoice's taxes by the share paid. It returns empty lists and 0 unless
    /// the object value is "02" and origin data was parsed, and it throws when the origin total is
    /// not positive. Example: origin total 1160, IVA base 1000 and importe 160, impPagado 580 give
    /// razon 0.5, so base 500.00 and importe 80.00.
    /// </summary>
    internal static (IReadOnlyList<ImpuestoDto> Traslados, IReadOnlyList<ImpuestoDto> Retenciones, IReadOnlyList<TrasladoOrigenDto> TrasladosParaRep, decimal DrMonto) ConstruirImpuestosDr(
        string objetoImpDr,
        decimal impPagado,
        decimal drRetencion,
        LectorTrasladosFacturaOrigen.Resultado? origen)
    {
        if (objetoImpDr != "02" || origen is null)
            return ([], [], [], 0m);

        if (origen.TotalOrigen <= 0m)
            throw new InvalidOperationException(
                "Total del CFDI origen es cero o negativo; no se puede proporcionar TrasladoDR.");

        // razon stays unrounded so each base and importe is rounded only once, after scaling.
        var razon = impPagado / origen.TotalOrigen;

        var traslados = origen.Traslados
            .Select(o => new ImpuestoDto(
                Clave: o.Impuesto,
                TipoFactor: o.TipoFactor,
                TasaOCuota: o.TasaOCuota,
                Base: Math.Round(o.Base * razon, 2, MidpointRounding.AwayFromZero),
                Importe: Math.Round(o.Importe * razon, 2, MidpointRounding.AwayFromZero)))
            .ToList();

        var retenciones = origen.Retenciones
            .Select(o => new ImpuestoDto(
                Clave: o.Impuesto,
                TipoFactor: o.TipoFactor,
                TasaOCuota: o.TasaOCuota,
                Base: Math.Round(o.Base * razon, 2, MidpointRounding.AwayFromZero),
                Importe: Math.Round(o.Importe * razon, 2, MidpointRounding.AwayFromZero)))
            .ToList();

        // The origin transfers and TotalOrigen are returned unscaled, for the DTO's origin fields.
        return (traslados, retenciones, origen.Traslados, origen.TotalOrigen);
    }

    /// <summary>
    /// ImpuestosP global = suma por documento de TrasladoDR/RetencionDR dividida entre la equivalencia.
    /// </summary>
    internal static ImpuestosPagoDto? AgregarImpuestosP(IReadOnlyList<DocumentoRelacionadoDto> docs)
    {
        // Each document's taxes are divided by its EquivalenciaDR (1 when null) without rounding,
        // and rounding happens once per group afterwards; importe 160 with EquivalenciaDR 20
        // contributes 8.
        ArgumentNullException.ThrowIfNull(docs);

        var traslados = docs.SelectMany(d => d.TrasladosDR.Select(
            t => ConvertirAEquivalente(t, d.EquivalenciaDR ?? 1m))).ToList();

        var retenciones = docs.SelectMany(d => d.RetencionesDR.Select(
            r => ConvertirAEquivalente(r, d.EquivalenciaDR ?? 1m))).ToList();

        // Returning null instead of empty lists sends CalcularTotales down its all-zero branch.
        if (traslados.Count == 0 && retenciones.Count == 0)
            return null;

        return new ImpuestosPagoDto(
            RetencionesP: ConsolidarRetencionesPorClave(retenciones),
            TrasladosP: AgruparYRedondear(traslados));
    }

    /// <summary>
    /// An EquivalenciaDR of 0 makes this division throw DivideByZeroException, as it does in the
    /// Monto sum.
    /// </summary>
    private static ImpuestoDto ConvertirAEquivalente(ImpuestoDto src, decimal equivalencia) =>
        new(src.Clave, src.TipoFactor, src.TasaOCuota, src.Base / equivalencia, src.Importe / equivalencia);

    /// <summary>
    /// Groups by clave, factor and exact rate together, so the same tax at 0.16 and 0.08 stays in
    /// separate entries and null rates share one group.
    /// </summary>
    private static IReadOnlyList<ImpuestoDto> AgruparYRedondear(IEnumerable<ImpuestoDto> items) =>
        items
            .GroupBy(i => (i.Clave, i.TipoFactor, i.TasaOCuota))
            .Select(g => new ImpuestoDto(
                Clave: g.Key.Clave,
                TipoFactor: g.Key.TipoFactor,
                TasaOCuota: g.Key.TasaOCuota,
                Base: Math.Round(g.Sum(x => x.Base), 2, MidpointRounding.AwayFromZero),
                Importe: Math.Round(g.Sum(x => x.Importe), 2, MidpointRounding.AwayFromZero)))
            .ToList();

    /// <summary>
    /// Consolida las retenciones en una sola por clave de impuesto (001=ISR, 002=IVA, 003=IEPS).
    /// </summary>
    private static IReadOnlyList<ImpuestoDto> ConsolidarRetencionesPorClave(IEnumerable<ImpuestoDto> items) =>
        items
            .GroupBy(i => i.Clave)
            .Select(g =>
            {
                // TipoFactor comes from the first retention of the clave in input order, and the
                // rate is dropped because several rates may be merged.
                var first = g.First();
                return new ImpuestoDto(
                    Clave: g.Key,
                    TipoFactor: first.TipoFactor,
                    TasaOCuota: null,
                    Base: Math.Round(g.Sum(x => x.Base), 2, MidpointRounding.AwayFromZero),
                    Importe: Math.Round(g.Sum(x => x.Importe), 2, MidpointRounding.AwayFromZero));
            })
            .ToList();

    /// <summary>
    /// Only trailing whitespace is removed; an empty string passes as a valid required value.
    /// </summary>
    private static string LeerString(DataRow row, string columna)
    {
        var v = LeerObjeto(row, columna);
        if (v is null or DBNull)
            throw new InvalidOperationException($"La columna '{columna}' es obligatoria y está vacía/NULL.");
        return v.ToString()!.TrimEnd();
    }

    /// <summary>
    /// Whitespace-only text is trimmed to empty and then returned as null.
    /// </summary>
    private static string? LeerStringNullable(DataRow row, string columna)
    {
        var v = LeerObjeto(row, columna);
        if (v is null or DBNull) return null;
        var texto = v.ToString()?.TrimEnd();
        return string.IsNullOrEmpty(texto) ? null : texto;
    }

    /// <summary>
    /// Missing or NULL gives 0; string values are converted with invariant culture, so they must
    /// use '.' as decimal separator.
    /// </summary>
    private static decimal LeerDecimal(DataRow row, string columna)
    {
        var v = LeerObjeto(row, columna);
        if (v is null or DBNull) return 0m;
        return Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static decimal? LeerDecimalNullable(DataRow row, string columna)
    {
        var v = LeerObjeto(row, columna);
        if (v is null or DBNull) return null;
        return Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Missing or NULL gives 0, which is what Folio and NumParcialidad receive when their columns
    /// are absent.
    /// </summary>
    private static int LeerInt(DataRow row, string columna)
    {
        var v = LeerObjeto(row, columna);
        if (v is null or DBNull) return 0;
        return Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// String values are parsed with invariant culture; a missing column throws just like a NULL
    /// cell.
    /// </summary>
    private static DateTime LeerDateTime(DataRow row, string columna)
    {
        var v = LeerObjeto(row, columna);
        if (v is null or DBNull)
            throw new InvalidOperationException($"La columna '{columna}' (fecha) es obligatoria y está vacía/NULL.");
        return Convert.ToDateTime(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static DateTime? LeerDateTimeNullable(DataRow row, string columna)
    {
        var v = LeerObjeto(row, columna);
        if (v is null or DBNull) return null;
        return Convert.ToDateTime(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An absent column is reported as null, just like a NULL cell, so callers cannot tell the two
    /// apart.
    /// </summary>
    private static object? LeerObjeto(DataRow row, string columna)
    {
        if (!row.Table.Columns.Contains(columna)) return null;
        return row[columna];
    }

    /// <summary>
    /// Null rates never match; the tolerance of 0.0000005 accepts 0.1600001 as 0.16 but rejects
    /// 0.161.
    /// </summary>
    internal static bool TasaCercana(ImpuestoDto i, decimal tasa)
    {
        if (i.TasaOCuota is not decimal t) return false;
        return Math.Abs(t - tasa) < 0.0000005m;
    }
}
