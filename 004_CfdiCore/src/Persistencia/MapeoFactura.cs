/*
 * Builds an income-type FacturaDto from one legacy SQL header row and its detail rows. DesdeRows
 * turns each detail row into a concept with its transferred and withheld taxes. It then derives
 * the related UUIDs, the emitter and receiver, the document-level tax totals, the subtotal, the
 * discount and the total. Every column is read through the Leer* helpers, which go through
 * LeerObjeto, so a missing column behaves like NULL. Required strings and dates throw on NULL,
 * while numbers and bools fall back to zero or false. Concept taxes must be built first, because
 * the document aggregates are summed from them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Cfdi.Core.Modelo;
using Cfdi.Core.Texto;

// Conversión DataRow (SQL legacy) → modelo estable.
namespace Cfdi.Core.Persistencia;

public static class MapeoFactura
{
    // Añadido al final de la descripción cuando la factura consume un anticipo.
    internal const string LeyendaRemanente = " \"CFDI por remanente de un anticipo\"";

    /// <summary>Arma la factura a partir de la fila de cabecera y sus filas de detalle.</summary>
    public static FacturaDto DesdeRows(
        DataRow cabecero,
        IReadOnlyList<DataRow> detalles,
        ComercioExteriorDto? cce = null,
        IReadOnlyList<string>? uuidsAnticipo = null)
    {
        // Null arguments throw here, and an empty detail list is rejected before any column is
        // read.
        ArgumentNullException.ThrowIfNull(cabecero);
        ArgumentNullException.ThrowIfNull(detalles);
        if (detalles.Count == 0)
            throw new ArgumentException("Una factura requiere al menos un detalle.", nameof(detalles));

        // Si la moneda es MXN se leen los precios en pesos; si no, las columnas "_ME".
        string moneda = LeerString(cabecero, "moneda");
        // The comparison is exact and case-sensitive, after trailing spaces are trimmed. Any other
        // value selects the _ME columns and later reads tipo_cambio.
        bool esPesos = moneda == "MXN";
        // Both rates are percentages: 16 becomes 0.16 inside AddRetencionTasa. A NULL or missing
        // column gives 0, which means no retention node.
        decimal retTasa = LeerDecimal(cabecero, "tasa_retencion");      // IVA
        decimal retIsrTasa = LeerDecimal(cabecero, "tasa_retencion_isr");  // 001 (ISR)

        // --- Conceptos (1 por cada fila de detalle) ---
        var conceptos = new List<ConceptoDto>(detalles.Count);
        // ORed across all rows. Only when at least one row consumed an advance are the advance
        // UUIDs related with type 07.
        bool hayConsumoAnticipo = false;
        foreach (DataRow d in detalles)
        {
            // Everything per concept is rounded to 4 decimals, away from zero. Example: quantity 2
            // at price 150.12345 gives 150.1235, so the import is 300.2470.
            decimal cantidad = Math.Round(LeerDecimal(d, "cantidad"), 4, MidpointRounding.AwayFromZero);
            decimal precioUnitario = Math.Round(esPesos ? LeerDecimal(d, "precio_unitario") : LeerDecimal(d, "precio_unitario_ME"), 4, MidpointRounding.AwayFromZero);
            decimal importe = Math.Round(cantidad * precioUnitario, 4, MidpointRounding.AwayFromZero);
            decimal anticipoConsumido = Math.Round(esPesos ? LeerDecimal(d, "anticipos_aplicados") : LeerDecimal(d, "anticipos_aplicados_ME"), 4, MidpointRounding.AwayFromZero);
            // The advance column is a per-unit amount, since it is multiplied by quantity.
            // Example: 2 × 40 = 80, which leaves a taxable base of 220.247.
            decimal anticipoImporte = Math.Round(cantidad * anticipoConsumido, 4, MidpointRounding.AwayFromZero);
            bool aplicaAnticipo = anticipoConsumido > 0;
            hayConsumoAnticipo |= aplicaAnticipo;

            // Base gravable del concepto: el Importe, menos el anticipo consumido.
            decimal baseGravable = importe - anticipoImporte;

            // Si el anticipo cubre todo el importe, el concepto es No Objeto (ObjetoImp 01),
            // sin traslados ni retenciones.
            bool anticipoSinVentaNeta = aplicaAnticipo && baseGravable <= 0;
            string objImp;
            decimal descuento;
            var traslados = new List<ImpuestoDto>(2);
            var retenidos = new List<ImpuestoDto>(3); // retención IVA + retención MO + ISR 001

            // Helper local de retención: solo agrega el nodo si la tasa es > 0.
            void AddRetencionTasa(string clave, decimal tasaPct)
            {
                // A rate of zero or less adds no node. The base is baseGravable, without IEPS.
                // Example: a 4% rate gives a factor of 0.04, so a base of 1000 gives 40.0000.
                if (tasaPct <= 0) return;
                decimal tasaRet = Math.Round(tasaPct / 100m, 6, MidpointRounding.AwayFromZero);
                decimal retImporte = Math.Round(baseGravable * tasaRet, 4, MidpointRounding.AwayFromZero);
                retenidos.Add(new ImpuestoDto(clave, "Tasa", tasaRet, baseGravable, retImporte));
            }

            // The whole import is discounted and the tax lists stay empty, so this concept adds
            // nothing to the document tax aggregates.
            if (anticipoSinVentaNeta)
            {
                objImp = "01";
                descuento = importe; // el anticipo descuenta el importe completo
            }
            else
            {
                objImp = "02";
                descuento = anticipoImporte;
                bool esExentoIva = LeerBool(d, "es_exento_IVA");
                decimal tasaIEPS = LeerDecimal(d, "tasa_IEPS");
                decimal tasaIva = LeerDecimal(d, "tasa_impuesto");

                decimal importeIEPS = 0m;
                // IEPS is added only for a positive rate, and it goes before IVA in the transfer
                // list.
                if (tasaIEPS > 0)
                {
                    decimal tasaIEPSFactor = Math.Round(tasaIEPS / 100m, 6, MidpointRounding.AwayFromZero);
                    importeIEPS = Math.Round(baseGravable * tasaIEPSFactor, 4, MidpointRounding.AwayFromZero);
                    traslados.Add(new ImpuestoDto("003", "Tasa", tasaIEPSFactor, baseGravable, importeIEPS));
                }

                // An exempt node carries no rate and a zero amount. Its base is still summed later
                // under the (002, Exento, null) group.
                if (esExentoIva)
                {
                    traslados.Add(new ImpuestoDto("002", "Exento", null, baseGravable, 0m));
                }
                else
                {
                    // The IVA base includes the IEPS amount. Example: base 1000 with 8% IEPS gives
                    // 80, and IVA at 16% on 1080 gives 172.80. A missing tasa_impuesto still adds
                    // a Tasa node with rate 0 and amount 0.
                    decimal tasaIvaFactor = Math.Round(tasaIva / 100m, 6, MidpointRounding.AwayFromZero);
                    decimal baseIva = baseGravable + importeIEPS;
                    decimal importeIva = Math.Round(baseIva * tasaIvaFactor, 4, MidpointRounding.AwayFromZero);
                    traslados.Add(new ImpuestoDto("002", "Tasa", tasaIvaFactor, baseIva, importeIva));
                }

                // Retenciones: TasaRetencion (IVA 002), TasaRetencionMO (002) y TasaRetencionISR (ISR 001).
                AddRetencionTasa("002", retTasa);
                // Two 002 retentions can sit on one concept. At document level they are merged
                // into a single 002 total.
                AddRetencionTasa("002", LeerDecimal(d, "tasa_retencion_MO"));
                AddRetencionTasa("001", retIsrTasa);
            }

            // The legend is appended after normalization, so NormalizarTextoLibre never alters it.
            // It is added in both branches whenever an advance applies.
            string descripcion = TextoSat.NormalizarTextoLibre(LeerString(d, "descripcion"));
            if (aplicaAnticipo) descripcion += LeyendaRemanente;

            string? claveCatastral = LeerStringNullable(d, "clave_catastral");
            conceptos.Add(new ConceptoDto(
                ClaveProdServ: LeerString(d, "clave_prod_serv"),
                ClaveUnidad: LeerString(d, "clave_unidad"),
                Cantidad: cantidad,
                Descripcion: descripcion,
                ValorUnitario: precioUnitario,
                Importe: importe,
                Descuento: descuento,
                ObjetoImp: objImp,
                ImpuestosTrasladados: traslados,
                ImpuestosRetenidos: retenidos,
                NumeroIdentificacion: LeerStringNullable(d, "no_identificacion"),
                Unidad: TextoSat.NormalizarOpcional(LeerStringNullable(d, "unidad")),
                CuentaPredial: claveCatastral,
                AcuentaTerceros: null));
        }

        // --- CfdiRelacionados + TipoRelacion ---
        var cfdiRel = new List<UuidRelacionadoDto>();
        string? tipoRelacion = null;

        // Si se consumió anticipo, los UUID de sus comprobantes se relacionan con tipo 07.
        if (hayConsumoAnticipo && uuidsAnticipo != null && uuidsAnticipo.Count > 0)
        {
            // Entries are dropped if blank, then trimmed and deduplicated without regard to case.
            // If every entry was blank, no type 07 is set.
            var lista = uuidsAnticipo
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .Select(u => u.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(u => new UuidRelacionadoDto(u, "07"))
                .ToList();
            if (lista.Count > 0)
            {
                cfdiRel.AddRange(lista);
                tipoRelacion = "07";
            }
        }

        // UUID sustituido (04), solo si viene informado.
        string? uuidSust = LeerStringNullable(cabecero, "uuid_sustituido")?.Trim();
        if (!string.IsNullOrWhiteSpace(uuidSust))
        {
            cfdiRel.Add(new UuidRelacionadoDto(uuidSust, "04"));
            // ??= keeps 07 when advances were already related. TipoRelacion then stays 07 even
            // though the list also holds this 04 entry.
            tipoRelacion ??= "04";
        }
        else
        {
            // A blank value is normalized to null, so the final FacturaDto argument is never
            // whitespace.
            uuidSust = null;
        }

        // When nothing is related, this is null rather than an empty list.
        IReadOnlyList<UuidRelacionadoDto>? cfdiRelacionados = cfdiRel.Count > 0 ? cfdiRel : null;

        // --- Receptor + tratamiento del público general y del extranjero ---
        string rfcReceptor = LeerString(cabecero, "rfc_receptor");
        string lugarExpedicion = LeerString(cabecero, "lugar_expedicion");
        DateTime fecha = LeerDateTime(cabecero, "fecha");

        // Both generic RFCs take the expedition postal code, regime 616 and use S01. Only the
        // public-general RFC gets the fixed name and global information.
        bool esPublicoGral = rfcReceptor == "XAXX010101000";
        bool esExtranjero = rfcReceptor == "XEXX010101000";
        bool usoCpLugar = esPublicoGral || esExtranjero;

        string infRecNombre = esPublicoGral ? "PUBLICO EN GENERAL" : TextoSat.NormalizarTextoLibre(LeerString(cabecero, "nombre_receptor"));
        string infRecCP = usoCpLugar ? lugarExpedicion : LeerString(cabecero, "domicilio_receptor_CP");
        string infRecRegimen = usoCpLugar ? "616" : LeerString(cabecero, "regimen_receptor");
        // The use defaults to G03 when uso_SAT is NULL, empty or missing.
        string infRecUso = usoCpLugar ? "S01" : (LeerStringNullable(cabecero, "uso_SAT") ?? "G03");
        // For a receiver that is not foreign, these are empty strings rather than null.
        string infRecPais = esExtranjero ? (LeerStringNullable(cabecero, "pais_receptor_SAT") ?? "") : "";
        string infRecNumReg = esExtranjero ? (LeerStringNullable(cabecero, "tax_id_receptor") ?? "") : "";

        var receptor = new ReceptorDto(
            Rfc: rfcReceptor,
            Nombre: infRecNombre,
            DomicilioFiscalReceptor: infRecCP,
            RegimenFiscalReceptor: infRecRegimen,
            ResidenciaFiscal: infRecPais,
            NumRegIdTrib: infRecNumReg);

        // The month is written with two digits, so March gives "03". Both month and year come from
        // the invoice date.
        InformacionGlobalDto? global = esPublicoGral
            ? new InformacionGlobalDto("01", fecha.Month.ToString("00", CultureInfo.InvariantCulture), fecha.Year)
            : null;

        var emisor = new EmisorDto(
            Rfc: LeerString(cabecero, "rfc_emisor"),
            Nombre: TextoSat.NormalizarTextoLibre(LeerString(cabecero, "nombre_emisor")),
            RegimenFiscal: LeerString(cabecero, "regimen_emisor"));

        // --- Impuestos del comprobante (agregados de los conceptos) ---
        decimal subTotal = Math.Round(conceptos.Sum(c => c.Importe), 2, MidpointRounding.AwayFromZero);

        // Transfers are grouped by tax, factor type and rate. Two concepts at IVA 16% merge into
        // one node whose base and amount are rounded to 2 decimals only after summing.
        var globalTras = conceptos.SelectMany(c => c.ImpuestosTrasladados)
            .GroupBy(i => (i.Clave, i.TipoFactor, i.TasaOCuota))
            .Select(g => new ImpuestoDto(g.Key.Clave, g.Key.TipoFactor, g.Key.TasaOCuota,
                Math.Round(g.Sum(x => x.Base), 2, MidpointRounding.AwayFromZero),
                Math.Round(g.Sum(x => x.Importe), 2, MidpointRounding.AwayFromZero)))
            .ToList();
        decimal granTotalImp = Math.Round(globalTras.Sum(t => t.Importe), 2, MidpointRounding.AwayFromZero);

        // Retentions are grouped by tax key alone, with an empty factor type, no rate and a zero
        // base. Ordering by key puts 001 before 002.
        var globalRets = conceptos.SelectMany(c => c.ImpuestosRetenidos)
            .GroupBy(i => i.Clave)
            .Select(g => new ImpuestoDto(g.Key, "", null, 0m, Math.Round(g.Sum(x => x.Importe), 2, MidpointRounding.AwayFromZero)))
            .OrderBy(i => i.Clave)
            .ToList();
        decimal totalRetImp = Math.Round(globalRets.Sum(r => r.Importe), 2, MidpointRounding.AwayFromZero);

        var impuestos = new ImpuestosComprobanteDto(granTotalImp, totalRetImp, globalTras, globalRets);

        // --- Total = SubTotal - cDescuento + Impuestos trasladados - Impuestos retenidos ---
        decimal cDescuento = Math.Round(conceptos.Sum(c => c.Descuento), 2, MidpointRounding.AwayFromZero);
        // The total is not rounded again. Each term already has 2 decimals. Example: 400.37 −
        // 80.00 + 51.26 − 0 = 371.63.
        decimal total = subTotal - cDescuento + granTotalImp - totalRetImp;

        string? serie = LeerStringNullable(cabecero, "serie");
        // LeerStringNullable has already removed trailing spaces and turned blanks into null. Trim
        // here only strips leading spaces.
        string? serieFinal = string.IsNullOrEmpty(serie) ? null : serie.Trim();

        // For a foreign currency this stays null if tipo_cambio is NULL or missing.
        decimal? tipoCambio = esPesos ? null : LeerDecimalNullable(cabecero, "tipo_cambio");

        // Cuando el método de pago es PPD, la forma de pago es siempre 99 (Por definir).
        string metodoSat = LeerString(cabecero, "metodo_SAT");
        // Outside PPD, a NULL or missing forma_SAT leaves the payment form null.
        string? formaSat = metodoSat == "PPD" ? "99" : LeerStringNullable(cabecero, "forma_SAT");

        // The argument after lugarExpedicion is "02" when foreign-trade data is passed and "01"
        // otherwise.
        return new FacturaDto(
            LeerInt(cabecero, "factura"),
            serieFinal,
            LeerString(cabecero, "folio"),
            fecha,
            "I",
            formaSat,
            metodoSat,
            null,
            moneda,
            tipoCambio,
            subTotal,
            cDescuento,
            total,
            lugarExpedicion,
            cce != null ? "02" : "01",
            infRecUso,
            emisor,
            receptor,
            conceptos,
            impuestos,
            cfdiRelacionados,
            tipoRelacion,
            global,
            LeerStringNullable(cabecero, "UUID"),
            LeerDateTimeNullable(cabecero, "fecha_timbrado"),
            LeerStringNullable(cabecero, "estado_actual"),
            null,
            cce,
            false,
            uuidSust);
    }

    /// <summary>
    /// A NULL or missing column throws. Only trailing whitespace is trimmed, and an all-blank value
    /// comes back as an empty string, not an error.
    /// </summary>
    private static string LeerString(DataRow row, string columna)
    {
        object? v = LeerObjeto(row, columna);
        if (v is null || v is DBNull) throw new InvalidOperationException($"La columna '{columna}' es obligatoria y está vacía/NULL.");
        return v.ToString()!.TrimEnd();
    }

    /// <summary>
    /// Empty or whitespace-only values come back as null, the same as NULL or a missing column.
    /// </summary>
    private static string? LeerStringNullable(DataRow row, string columna)
    {
        object? v = LeerObjeto(row, columna);
        if (v is null || v is DBNull) return null;
        string? s = v.ToString()?.TrimEnd();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Strings are parsed with the invariant culture, so the dot is the decimal separator. Text
    /// that is not numeric throws from Convert.
    /// </summary>
    private static decimal LeerDecimal(DataRow row, string columna)
    {
        object? v = LeerObjeto(row, columna);
        if (v is null || v is DBNull) return 0m;
        return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    }

    private static decimal? LeerDecimalNullable(DataRow row, string columna)
    {
        object? v = LeerObjeto(row, columna);
        if (v is null || v is DBNull) return null;
        return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A NULL or missing invoice number becomes 0 instead of throwing.
    /// </summary>
    private static int LeerInt(DataRow row, string columna)
    {
        object? v = LeerObjeto(row, columna);
        if (v is null || v is DBNull) return 0;
        return Convert.ToInt32(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For a number, any nonzero value is true. For a string, only "true" or "false" in any case is
    /// accepted, and anything else throws.
    /// </summary>
    private static bool LeerBool(DataRow row, string columna)
    {
        object? v = LeerObjeto(row, columna);
        if (v is null || v is DBNull) return false;
        return Convert.ToBoolean(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Unlike the other readers, the invoice date is mandatory.
    /// </summary>
    private static DateTime LeerDateTime(DataRow row, string columna)
    {
        object? v = LeerObjeto(row, columna);
        if (v is null || v is DBNull) throw new InvalidOperationException($"La columna '{columna}' (fecha) es obligatoria y está vacía/NULL.");
        return Convert.ToDateTime(v, CultureInfo.InvariantCulture);
    }

    private static DateTime? LeerDateTimeNullable(DataRow row, string columna)
    {
        object? v = LeerObjeto(row, columna);
        if (v is null || v is DBNull) return null;
        return Convert.ToDateTime(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checking the column set first means a table without the column yields null instead of making
    /// the indexer throw.
    /// </summary>
    private static object? LeerObjeto(DataRow row, string columna)
        => row.Table.Columns.Contains(columna) ? row[columna] : null;
}
