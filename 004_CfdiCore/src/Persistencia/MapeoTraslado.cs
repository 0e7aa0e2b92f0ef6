/*
 * Builds a TrasladoDto from the flat rows returned by Trae_Traslado_Timbrar. Header fields,
 * emitter and receiver come only from the first row, and every row, including the first, becomes
 * one concept through DesdeRowDetalle. Each column read goes through LeerObjeto, which turns a
 * missing column into null; each Leer* helper then decides whether that throws, yields a default
 * or stays null. Amounts are rounded to 2 decimals and quantities to 6, both away from zero.
 */
using System.Data;

using Cfdi.Core.Modelo;
using Cfdi.Core.Texto;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Convierte los <see cref="DataRow"/> devueltos por el SP histórico
/// <c>Trae_Traslado_Timbrar</c> en un <see cref="TrasladoDto"/>. La cabecera se toma de la
/// primera fila y cada fila aporta un concepto.
/// </summary>
public static class MapeoTraslado
{
    public static TrasladoDto DesdeRows(IReadOnlyList<DataRow> filas)
    {
        ArgumentNullException.ThrowIfNull(filas);

        // An empty result fails here with a message about the requested folio, before filas[0] is
        // indexed.
        if (filas.Count == 0)
        {
            throw new InvalidOperationException(
                "Trae_Traslado_Timbrar no devolvió filas para el folio solicitado.");
        }

        // Header-level columns are read from this row only, so different values in later rows are
        // ignored.
        var primera = filas[0];
        var emisor = new EmisorDto(
            Rfc: LeerString(primera, "RFC_emisor"),
            Nombre: TextoSat.NormalizarTextoLibre(LeerString(primera, "nombre_comercial")),
            RegimenFiscal: LeerString(primera, "regimen_emisor"));

        // ResidenciaFiscal and NumRegIdTrib are fixed to empty strings, so no foreign-residence
        // data is taken from the row.
        var receptor = new ReceptorDto(
            Rfc: LeerString(primera, "RFC_receptor"),
            Nombre: TextoSat.NormalizarTextoLibre(LeerString(primera, "nombre_cliente")),
            DomicilioFiscalReceptor: LeerString(primera, "codigo_receptor"),
            RegimenFiscalReceptor: LeerString(primera, "regimen_receptor"),
            ResidenciaFiscal: "",
            NumRegIdTrib: "");

        // El procedure devuelve el resultset plano Traslado+Detalle: una fila por concepto con
        // todas las columnas del traslado repetidas. Cada fila pasa a ser un concepto.
        var conceptos = filas.Select(DesdeRowDetalle).ToList();

        // UsoCFDI is fixed to "S01" and CartaPorte to null whatever the row holds. The last three
        // positional arguments carry fiscal, fecha_timbrado and estado, which stay null when the
        // column is absent, NULL or, for the strings, blank. SubTotal and Total come from the
        // header row, not from adding up the concept importes.
        return new TrasladoDto(
            Folio: LeerInt(primera, "traslado"),
            Serie: LeerStringNullable(primera, "serie"),
            FolioExterno: LeerString(primera, "folio"),
            Fecha: LeerDateTime(primera, "fecha_factura"),
            Moneda: LeerString(primera, "moneda"),
            SubTotal: RedondearMonto(LeerDecimal(primera, "subtotal")),
            Total: RedondearMonto(LeerDecimal(primera, "total")),
            LugarExpedicion: LeerString(primera, "lugar_expedicion"),
            Exportacion: LeerString(primera, "exportacion"),
            Emisor: emisor,
            Receptor: receptor,
            Conceptos: conceptos,
            UsoCFDI: "S01",
            CartaPorte: null,
            LeerStringNullable(primera, "fiscal"),
            LeerDateTimeNullable(primera, "fecha_timbrado"),
            LeerStringNullable(primera, "estado"));
    }

    /// <summary>
    /// A NULL or missing cantidad, precio or importe becomes 0 instead of failing, while
    /// clave_producto, unidad_SAT, nombre_articulo and objeto_impuesto must be present. Every
    /// concept gets a zero discount and no transferred or withheld taxes.
    /// </summary>
    private static ConceptoDto DesdeRowDetalle(DataRow row)
    {
        return new ConceptoDto(
            ClaveProdServ: LeerString(row, "clave_producto"),
            ClaveUnidad: LeerString(row, "unidad_SAT"),
            Cantidad: RedondearCantidad(LeerDecimal(row, "cantidad")),
            Descripcion: TextoSat.NormalizarTextoLibre(LeerString(row, "nombre_articulo")),
            ValorUnitario: RedondearMonto(LeerDecimal(row, "precio")),
            Importe: RedondearMonto(LeerDecimal(row, "importe")),
            Descuento: 0m,
            ObjetoImp: LeerString(row, "objeto_impuesto"),
            ImpuestosTrasladados: Array.Empty<ImpuestoDto>(),
            ImpuestosRetenidos: Array.Empty<ImpuestoDto>(),
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Midpoints round away from zero instead of to even: 10.125 becomes 10.13 and -10.125 becomes
    /// -10.13.
    /// </summary>
    private static decimal RedondearMonto(decimal valor) => Math.Round(valor, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Six decimals for quantities: 1.0000005 becomes 1.000001.
    /// </summary>
    private static decimal RedondearCantidad(decimal valor) => Math.Round(valor, 6, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A missing column and a NULL value both throw; otherwise the text is trimmed, so an all-blank
    /// value passes as an empty string.
    /// </summary>
    private static string LeerString(DataRow row, string columna)
    {
        object? valor = LeerObjeto(row, columna);
        if (valor is null || valor is DBNull)
        {
            throw new InvalidOperationException(
                $"La columna '{columna}' es obligatoria y está vacía/NULL.");
        }

        return valor.ToString()!.Trim();
    }

    /// <summary>
    /// Missing, NULL and whitespace-only values all collapse to null.
    /// </summary>
    private static string? LeerStringNullable(DataRow row, string columna)
    {
        object? valor = LeerObjeto(row, columna);
        if (valor is null || valor is DBNull)
        {
            return null;
        }

        string? str = valor.ToString()?.Trim();
        return string.IsNullOrEmpty(str) ? null : str;
    }

    /// <summary>
    /// Missing or NULL yields 0m; a value Convert.ToDecimal cannot convert throws instead.
    /// </summary>
    private static decimal LeerDecimal(DataRow row, string columna)
    {
        object? valor = LeerObjeto(row, columna);
        if (valor is null || valor is DBNull)
        {
            return 0m;
        }

        return Convert.ToDecimal(valor);
    }

    private static int LeerInt(DataRow row, string columna)
    {
        object? valor = LeerObjeto(row, columna);
        if (valor is null || valor is DBNull)
        {
            return 0;
        }

        return Convert.ToInt32(valor);
    }

    /// <summary>
    /// Unlike the numeric readers, a missing or NULL date throws instead of taking a default.
    /// </summary>
    private static DateTime LeerDateTime(DataRow row, string columna)
    {
        object? valor = LeerObjeto(row, columna);
        if (valor is null || valor is DBNull)
        {
            throw new InvalidOperationException(
                $"La columna '{columna}' (fecha) es obligatoria y está vacía/NULL.");
        }

        return Convert.ToDateTime(valor);
    }

    private static DateTime? LeerDateTimeNullable(DataRow row, string columna)
    {
        object? valor = LeerObjeto(row, columna);
        if (valor is null || valor is DBNull)
        {
            return null;
        }

        return Convert.ToDateTime(valor);
    }

    /// <summary>
    /// Returning null for an absent column lets each caller treat a missing column exactly like a
    /// NULL value.
    /// </summary>
    private static object? LeerObjeto(DataRow row, string columna)
    {
        if (!row.Table.Columns.Contains(columna))
        {
            return null;
        }

        return row[columna];
    }
}
