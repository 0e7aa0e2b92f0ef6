/*
 * Turns the header, detail, tax and related-document rows of one document into a DocumentoDto
 * without opening connections. Header fields fill the emitter and receiver, detail rows become
 * concepts in their given order, and tax rows are split into transferred and withheld lists that
 * set the comprobante totals and are attached to the first concept. Subtotal and total are derived
 * from amounts rounded to cents, and related UUIDs are de-duplicated. Every column is read through
 * LeerObjeto, so a missing column behaves like a NULL: required text and dates throw, numbers fall
 * back to 0 and optional values to null.
 */
using Cfdi.Core.Modelo;
using Cfdi.Core.Texto;
using System.Data;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Mapeo determinista de las filas de cabecero, detalle, impuestos y relacionados → <see cref="DocumentoDto"/>.
/// PURO: no abre conexiones; el caller obtiene los rowsets y llama a este mapper.
///
/// <para>Conserva el orden del detalle. Los impuestos del comprobante se asignan al primer concepto.
/// Las columnas obligatorias vacías lanzan error (no se inventan valores).</para>
/// </summary>
public static class MapeoDocumento
{
    /// <summary>
    /// Regímenes del receptor cuyo UsoCfdi es <c>G02 Devoluciones/descuentos</c>; el resto usa <c>S01 Sin efectos</c>.
    /// </summary>
    private static readonly HashSet<string> RegimenesEmpresarialesG02 = new(StringComparer.Ordinal)
    {
        "601", "603", "606", "612", "620", "621", "622", "623", "624", "625", "626",
    };

    /// <summary>
    /// Construye el documento a partir del cabecero y la(s) fila(s) de detalle ya filtradas.
    /// </summary>
    /// <param name="cabecero">Fila del cabecero.</param>
    /// <param name="detalles">Filas de detalle para ese documento, ordenadas.</param>
    /// <param name="impuestos">Filas de impuestos: clave, tipo_factor, tasa_cuota, base, importe y es_retencion.
    /// Puede ir vacío.</param>
    /// <param name="relacionados">Filas opcionales con uuid y tipo_relacion de los CFDI relacionados.</param>
    public static DocumentoDto DesdeRows(DataRow cabecero, IReadOnlyList<DataRow> detalles, IReadOnlyList<DataRow> impuestos, IReadOnlyList<DataRow>? relacionados = null)
    {
        // relacionados is not checked because null is allowed and leaves the related-document
        // fields null.
        ArgumentNullException.ThrowIfNull(cabecero);
        ArgumentNullException.ThrowIfNull(detalles);
        ArgumentNullException.ThrowIfNull(impuestos);

        var emisor = new EmisorDto(
            Rfc: LeerString(cabecero, "RFC_emisor"),
            Nombre: TextoSat.NormalizarTextoLibre(LeerString(cabecero, "nombre_emisor")),
            RegimenFiscal: LeerString(cabecero, "regimen_fiscal_emisor"));

        // Receptor genérico (XAXX/XEXX): nombre PUBLICO EN GENERAL, domicilio fiscal = LugarExpedicion y régimen 616.
        var rfcReceptor = LeerString(cabecero, "RFC_receptor");
        var lugarExpedicion = LeerString(cabecero, "lugar_expedicion");
        // Both generic RFCs replace the receiver name, postal code and regime with fixed values,
        // so those header columns are not read and may be NULL for such documents.
        var esGlobal = rfcReceptor == "XAXX010101000" || rfcReceptor == "XEXX010101000";
        var receptor = new ReceptorDto(
            Rfc: rfcReceptor,
            Nombre: esGlobal ? "PUBLICO EN GENERAL" : TextoSat.NormalizarTextoLibre(LeerString(cabecero, "nombre_receptor")),
            DomicilioFiscalReceptor: esGlobal ? lugarExpedicion : LeerString(cabecero, "domicilio_fiscal_receptor"),
            RegimenFiscalReceptor: esGlobal ? "616" : LeerString(cabecero, "regimen_fiscal_receptor"),
            ResidenciaFiscal: string.Empty,
            NumRegIdTrib: string.Empty);

        // Each concept starts with empty tax lists and no identification number; taxes are set
        // afterwards, and only on the first concept.
        var conceptos = detalles.Select(DesdeRowDetalle).ToList();

        var impTrasladados = new List<ImpuestoDto>();
        var impRetenidos = new List<ImpuestoDto>();
        foreach (var fila in impuestos)
        {
            var impuesto = DesdeRowImpuesto(fila);
            // A missing or NULL es_retencion column counts as false, so the row is treated as a
            // transferred tax.
            if (LeerBool(fila, "es_retencion"))
            {
                impRetenidos.Add(impuesto);
            }
            else
            {
                impTrasladados.Add(impuesto);
            }
        }

        // Los impuestos del comprobante se asignan al primer concepto.
        if (conceptos.Count > 0 && (impTrasladados.Count > 0 || impRetenidos.Count > 0))
        {
            // The same list instances end up in the first concept and in the comprobante taxes, so
            // both show identical tax rows; with no concepts the taxes still count in the totals.
            conceptos[0] = conceptos[0] with { ImpuestosTrasladados = impTrasladados, ImpuestosRetenidos = impRetenidos };
        }

        var impuestosComprobante = new ImpuestosComprobanteDto(
            TotalImpuestosTrasladados: RedondearMonto(impTrasladados.Sum(i => i.Importe)),
            TotalImpuestosRetenidos: RedondearMonto(impRetenidos.Sum(i => i.Importe)),
            Trasladados: impTrasladados,
            Retenidos: impRetenidos);

        // A missing or NULL subtotal reads as 0 rather than throwing. Example: subtotal 100.00
        // with 16.00 transferred and 10.67 withheld gives a total of 105.33; all three parts are
        // already rounded to cents, so the total is not rounded again.
        var subtotal = RedondearMonto(LeerDecimal(cabecero, "subtotal"));

        // Total = SubTotal + trasladados - retenidos.
        var total = subtotal + impuestosComprobante.TotalImpuestosTrasladados - impuestosComprobante.TotalImpuestosRetenidos;

        IReadOnlyList<UuidRelacionadoDto>? uuidsRelacionados = null;
        string? tipoRelacion = null;
        if (relacionados is { Count: > 0 })
        {
            // Blank UUIDs are dropped and duplicates are compared ignoring case, keeping the first
            // row's spelling and relation type; a missing relation type becomes an empty string.
            var lista = relacionados
                .Select(r => (Uuid: LeerStringNullable(r, "uuid"), Tipo: LeerStringNullable(r, "tipo_relacion")))
                .Where(x => !string.IsNullOrWhiteSpace(x.Uuid))
                .GroupBy(x => x.Uuid!, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Select(x => new UuidRelacionadoDto(x.Uuid!, x.Tipo ?? string.Empty))
                .ToList();
            if (lista.Count > 0)
            {
                uuidsRelacionados = lista;
                // The document-level relation type comes from the first remaining entry only, even
                // if later entries carry a different one.
                tipoRelacion = lista[0].TipoRelacion;
            }
        }

        // Folio reads as 0 when the documento column is missing or NULL, while folio,
        // fecha_documento and the payment, currency and export columns are required and throw.
        return new DocumentoDto(
            Folio: LeerInt(cabecero, "documento"),
            Serie: LeerStringNullable(cabecero, "serie"),
            FolioExterno: LeerString(cabecero, "folio"),
            Fecha: LeerDateTime(cabecero, "fecha_documento"),
            TipoDeComprobante: LeerString(cabecero, "tipo_comprobante"),
            FormaPago: LeerString(cabecero, "forma_SAT"),
            MetodoPago: LeerString(cabecero, "metodo_SAT"),
            Moneda: LeerString(cabecero, "moneda"),
            TipoCambio: LeerDecimalNullable(cabecero, "tipo_cambio"),
            SubTotal: subtotal,
            Total: total,
            LugarExpedicion: LeerString(cabecero, "lugar_expedicion"),
            Exportacion: LeerString(cabecero, "exportacion"),
            Emisor: emisor,
            Receptor: receptor,
            Conceptos: conceptos,
            Impuestos: impuestosComprobante,
            CfdiRelacionados: uuidsRelacionados,
            TipoRelacion: tipoRelacion,
            UsoCFDI: DerivarUsoCfdi(rfcReceptor, esGlobal ? "616" : LeerString(cabecero, "regimen_fiscal_receptor")),
            UuidTimbrado: LeerStringNullable(cabecero, "fiscal"),
            FechaTimbrado: LeerDateTimeNullable(cabecero, "fecha_timbrado"),
            EstadoFiscal: LeerStringNullable(cabecero, "estado"),
            CondicionesDePago: LeerStringNullable(cabecero, "condiciones_pago"));
    }

    /// <summary>
    /// XAXX010101000 always gets S01; any other RFC gets G02 only when its regime is in
    /// RegimenesEmpresarialesG02. The caller passes "616" for XEXX010101000, which is not in the
    /// set, so that receiver also gets S01.
    /// </summary>
    private static string DerivarUsoCfdi(string rfcReceptor, string regimenReceptor)
    {
        if (rfcReceptor == "XAXX010101000")
        {
            return "S01";
        }

        return RegimenesEmpresarialesG02.Contains(regimenReceptor) ? "G02" : "S01";
    }

    /// <summary>
    /// Amounts are rounded to cents here, but the quantity is kept as read.
    /// </summary>
    private static ConceptoDto DesdeRowDetalle(DataRow row) => new(
        ClaveProdServ: LeerString(row, "clave_prod_serv"),
        ClaveUnidad: LeerString(row, "clave_unidad"),
        Cantidad: LeerDecimal(row, "cantidad"),
        Descripcion: TextoSat.NormalizarTextoLibre(LeerString(row, "descripcion")),
        ValorUnitario: RedondearMonto(LeerDecimal(row, "valor_unitario")),
        Importe: RedondearMonto(LeerDecimal(row, "importe")),
        Descuento: RedondearMonto(LeerDecimal(row, "descuento")),
        ObjetoImp: LeerString(row, "objeto_imp"),
        ImpuestosTrasladados: Array.Empty<ImpuestoDto>(),
        ImpuestosRetenidos: Array.Empty<ImpuestoDto>(),
        NumeroIdentificacion: null,
        Unidad: TextoSat.NormalizarOpcional(LeerStringNullable(row, "unidad")),
        CuentaPredial: null,
        AcuentaTerceros: null);

    /// <summary>
    /// The rate stays null when tasa_cuota is missing or NULL, while base and amount fall back to 0
    /// and are rounded to cents.
    /// </summary>
    private static ImpuestoDto DesdeRowImpuesto(DataRow row) => new(
        Clave: LeerString(row, "clave"),
        TipoFactor: LeerString(row, "tipo_factor"),
        TasaOCuota: LeerDecimalNullable(row, "tasa_cuota"),
        Base: RedondearMonto(LeerDecimal(row, "base")),
        Importe: RedondearMonto(LeerDecimal(row, "importe")));

    /// <summary>
    /// Midpoints go away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal RedondearMonto(decimal valor) => Math.Round(valor, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Both ends are trimmed; a value made only of spaces returns an empty string rather than
    /// throwing.
    /// </summary>
    private static string LeerString(DataRow row, string columna) =>
        LeerObjeto(row, columna) is { } valor and not DBNull
            ? (valor.ToString()?.Trim() ?? throw new InvalidOperationException($"La columna '{columna}' es obligatoria y está vacía/NULL."))
            : throw new InvalidOperationException($"La columna '{columna}' es obligatoria y está vacía/NULL.");

    /// <summary>
    /// Text that is blank after trimming is returned as null, so callers see an empty column and a
    /// NULL one the same way.
    /// </summary>
    private static string? LeerStringNullable(DataRow row, string columna) => LeerObjeto(row, columna) is { } valor and not DBNull
        ? (string.IsNullOrEmpty(valor.ToString()?.Trim()) ? null : valor.ToString()?.Trim())
        : null;

    /// <summary>
    /// Convert.ToDecimal is called without a culture argument, so string values are parsed with the
    /// current culture.
    /// </summary>
    private static decimal LeerDecimal(DataRow row, string columna) => LeerObjeto(row, columna) is { } valor and not DBNull
        ? Convert.ToDecimal(valor)
        : 0m;

    private static decimal? LeerDecimalNullable(DataRow row, string columna) => LeerObjeto(row, columna) is { } valor and not DBNull
        ? Convert.ToDecimal(valor)
        : null;

    private static int LeerInt(DataRow row, string columna) => LeerObjeto(row, columna) is { } valor and not DBNull
        ? Convert.ToInt32(valor)
        : 0;

    /// <summary>
    /// Unlike the numeric readers, a missing or NULL date throws instead of returning a default.
    /// </summary>
    private static DateTime LeerDateTime(DataRow row, string columna) => LeerObjeto(row, columna) is { } valor and not DBNull
        ? Convert.ToDateTime(valor)
        : throw new InvalidOperationException($"La columna '{columna}' (fecha) es obligatoria y está vacía/NULL.");

    private static DateTime? LeerDateTimeNullable(DataRow row, string columna) => LeerObjeto(row, columna) is { } valor and not DBNull
        ? Convert.ToDateTime(valor)
        : null;

    /// <summary>
    /// Missing or NULL reads as false.
    /// </summary>
    private static bool LeerBool(DataRow row, string columna) => LeerObjeto(row, columna) is { } valor and not DBNull
        ? Convert.ToBoolean(valor)
        : false;

    /// <summary>
    /// Returns null for an absent column, so every reader treats it like DBNull.
    /// </summary>
    private static object? LeerObjeto(DataRow row, string columna) => row.Table.Columns.Contains(columna) ? row[columna] : null;
}
