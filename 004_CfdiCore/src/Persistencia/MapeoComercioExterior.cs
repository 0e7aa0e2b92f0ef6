/*
 * Builds a ComercioExteriorDto from one header row, a document's merchandise rows and its
 * already-built concepts, with no data access. Merchandise rows are grouped by article, and each
 * group's dollar value is looked up in a sum of concept amounts keyed by the same identifier, so
 * both inputs must use keys that match under ordinal comparison. Per-item values are rounded
 * before the total is summed. The header supplies both addresses and the constants supply the
 * certificate and incoterm data.
 */
using Cfdi.Core.Builders;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using System.Data;
using System.Globalization;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Mapeo determinista de las filas de comercio exterior → <see cref="ComercioExteriorDto"/>.
///
/// <list type="bullet">
///   <item><description><b>ValorDolares</b> = Σ importe de los conceptos con el mismo NoIdentificacion.</description></item>
///   <item><description><b>ValorUnitario</b> = ValorDolares / CantidadAduana (4 decimales).</description></item>
///   <item><description><b>TotalUsd</b> = Σ ValorDolares de las mercancías.</description></item>
///   <item><description>Los domicilios de emisor y receptor siempre se incluyen.</description></item>
/// </list>
/// </summary>
public static class MapeoComercioExterior
{
    /// <summary>
    /// Construye el <see cref="ComercioExteriorDto"/> desde el cabecero y las filas de mercancía ya filtradas por
    /// documento. <paramref name="conceptos"/> se usa para sumar el importe por <c>NoIdentificacion</c>, que es el
    /// ValorDolares de cada mercancía.
    /// </summary>
    public static ComercioExteriorDto Construir(
        DataRow cabecero,
        IReadOnlyList<DataRow> mercanciaRows,
        IReadOnlyList<ConceptoDto> conceptos,
        decimal tipoCambio,
        ConstantesCce constantes)
    {
        // Null inputs fail at once; empty lists are accepted and give a result with no goods and a
        // TotalUSD of 0.
        ArgumentNullException.ThrowIfNull(cabecero);
        ArgumentNullException.ThrowIfNull(mercanciaRows);
        ArgumentNullException.ThrowIfNull(conceptos);
        ArgumentNullException.ThrowIfNull(constantes);

        // Σ importe de conceptos por NoIdentificacion (= ValorDolares de la mercancía).
        var importePorItem = conceptos
            .Where(c => c.NumeroIdentificacion is not null)
            .GroupBy(c => c.NumeroIdentificacion!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Importe), StringComparer.Ordinal);

        var mercancias = new List<MercanciaCceDto>(mercanciaRows.Count);
        // Grouping is ordinal and case-sensitive, so "ab" and "AB" become two goods, and a missing
        // or NULL article throws through LeerString.
        foreach (var grupo in mercanciaRows.GroupBy(m => LeerString(m, "articulo"), StringComparer.Ordinal))
        {
            var articulo = grupo.Key;
            var primera = grupo.First();

            // Each row is rounded before summing, so 1.005 and 2.004 give 1.01 + 2.00 = 3.01, not
            // a rounded 3.009.
            var cantidadAduana = grupo.Sum(m => Math.Round(LeerDecimal(m, "cantidad_aduana"), 2, MidpointRounding.AwayFromZero));
            // An article with no concept carrying its identifier gets a dollar value of 0 rather
            // than an error.
            var valorDolares = Math.Round(importePorItem.TryGetValue(articulo, out var imp) ? imp : 0m, 2, MidpointRounding.AwayFromZero);
            // A zero quantity gives a unit value of 0 instead of a division error; otherwise, for
            // example, 1000.00 / 3 = 333.3333.
            var valorUnitario = cantidadAduana == 0m ? 0m : Math.Round(valorDolares / cantidadAduana, 4, MidpointRounding.AwayFromZero);

            // La marca va en DescripcionesEspecificas.
            var nombreMarca = LeerStringNullable(primera, "nombre_marca");
            // Only the group's first row supplies brand, tariff fraction and customs unit; a blank
            // brand leaves the specific descriptions out entirely.
            IReadOnlyList<DescripcionEspecificaCceDto>? descripciones = string.IsNullOrWhiteSpace(nombreMarca)
                ? null
                : new[] { new DescripcionEspecificaCceDto(nombreMarca, null, null, null) };

            mercancias.Add(new MercanciaCceDto(
                NoIdentificacion: articulo,
                FraccionArancelaria: LeerStringNullable(primera, "fraccion_arancelaria"),
                CantidadAduana: cantidadAduana,
                UnidadAduana: LeerStringNullable(primera, "unidad_aduana"),
                ValorUnitarioAduana: valorUnitario,
                ValorDolares: valorDolares,
                DescripcionesEspecificas: descripciones));
        }

        // Summing values already rounded to cents keeps the total equal to the sum of the listed
        // goods.
        var totalValorDolares = Math.Round(mercancias.Sum(x => x.ValorDolares), 2, MidpointRounding.AwayFromZero);

        // The CURP is read only when the emitter RFC text is 13 characters long; otherwise it is
        // null even if the column has a value.
        var emisor = new EmisorCceDto(
            Curp: LeerString(cabecero, "rfc_emisor").Length == 13 ? LeerStringNullable(cabecero, "curp_emisor") : null,
            Domicilio: new DomicilioCceDto(
                Calle: LeerString(cabecero, "calle_emisor"),
                NumeroExterior: LeerStringNullable(cabecero, "numero_emisor"),
                NumeroInterior: null,
                Colonia: null, Localidad: null, Referencia: null,
                Municipio: LeerStringNullable(cabecero, "municipio_emisor"),
                Estado: LeerString(cabecero, "estado_emisor"),
                Pais: LeerString(cabecero, "pais_emisor"),
                CodigoPostal: LeerString(cabecero, "cp_emisor")));

        // Domicilio del receptor: calle, número, estado, país y código postal.
        var receptor = new ReceptorCceDto(
            NumRegIdTrib: LeerString(cabecero, "rfc_receptor") == "XEXX010101000"
                ? LeerStringNullable(cabecero, "tax_id_receptor")
                : null,
            Domicilio: new DomicilioCceDto(
                Calle: LeerString(cabecero, "calle_cliente"),
                NumeroExterior: LeerStringNullable(cabecero, "numero_cliente"),
                NumeroInterior: null,
                Colonia: null, Localidad: null, Referencia: null,
                Municipio: null,
                Estado: LeerString(cabecero, "estado_cliente"),
                Pais: LeerString(cabecero, "pais_cliente"),
                CodigoPostal: LeerString(cabecero, "cp_cliente")));

        // ClaveDePedimento falls back to "A1" when the constant is null, NumCertificadoOrigen is
        // passed only when CertificadoOrigen equals 1, and the exchange rate is formatted by
        // FormatosSat.TipoCambio and parsed back with the invariant culture, so the decimal
        // carries exactly the digits of that text.
        return new ComercioExteriorDto(
            ClaveDePedimento: constantes.ClaveDePedimento ?? "A1",
            CertificadoOrigen: constantes.CertificadoOrigen,
            NumCertificadoOrigen: constantes.CertificadoOrigen == 1 ? constantes.NumCertificadoOrigen : null,
            NumeroExportadorConfiable: constantes.NumeroExportadorConfiable,
            Incoterm: constantes.Incoterm,
            Observaciones: null,
            TipoCambioUSD: decimal.Parse(FormatosSat.TipoCambio(tipoCambio), CultureInfo.InvariantCulture),
            TotalUSD: totalValorDolares,
            Emisor: emisor,
            Receptor: receptor,
            Mercancias: mercancias,
            null,
            Propietarios: null,
            Destinatarios: null);
    }

    /// <summary>
    /// A missing column and a NULL value both throw; trailing spaces are removed, but a value that
    /// trims to nothing is returned as an empty string.
    /// </summary>
    private static string LeerString(DataRow r, string c)
    {
        var v = r.Table.Columns.Contains(c) ? r[c] : null;
        if (v is null || v == DBNull.Value)
        {
            throw new InvalidOperationException($"Columna CCE '{c}' obligatoria vacía/NULL.");
        }

        return v.ToString()!.TrimEnd();
    }

    /// <summary>
    /// Missing, NULL and blank-after-trim values all become null.
    /// </summary>
    private static string? LeerStringNullable(DataRow r, string c)
    {
        var v = r.Table.Columns.Contains(c) ? r[c] : null;
        if (v is null || v == DBNull.Value)
        {
            return null;
        }

        var s = v.ToString()?.TrimEnd();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Missing or NULL reads as 0, and conversion uses the invariant culture, so string values
    /// parse with '.' as the decimal separator.
    /// </summary>
    private static decimal LeerDecimal(DataRow r, string c)
    {
        var v = r.Table.Columns.Contains(c) ? r[c] : null;
        return v is null || v == DBNull.Value ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    }
}
