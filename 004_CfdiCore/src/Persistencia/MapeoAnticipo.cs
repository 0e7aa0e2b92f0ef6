using System.Data;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Construye el detalle (concepto) de un anticipo. El anticipo ya viene cargado y su IVA se deriva aquí con
/// aritmética pura (sin acceso a datos).
/// </summary>
public static class MapeoAnticipo
{
    // Tasas IVA de catálogo (16 / 8 / 0).
    private static readonly decimal[] TasasCatalogoPct = { 16.00m, 8.00m, 0.00m };

    /// <summary>
    /// Precio unitario y tasa del concepto del anticipo. La base es el importe recibido menos el IVA (en MXN y en
    /// moneda extranjera). Si la base MXN es positiva la tasa se deriva de ella; si no, de la base en moneda
    /// extranjera. La tasa es la del catálogo cuyo IVA calculado coincide a un centavo; si ninguna coincide, la exacta.
    /// </summary>
    public static IReadOnlyList<DataRow> ConstruirDetalles(
        decimal importeRecibidoMxn, decimal ivaMxn, decimal importeRecibidoMe, decimal ivaMe, Configuracion.ConstantesAnticipo opciones)
    {
        ArgumentNullException.ThrowIfNull(opciones);

        // Both bases are rounded to 4 decimals before use, so the rate is derived from the same
        // value stored as precio_unitario. Example: 1160.00 received with 160.00 IVA gives a base
        // of 1000.0000.
        var baseImporteMxn = Math.Round(importeRecibidoMxn - ivaMxn, 4, MidpointRounding.AwayFromZero);
        var baseImporteMe = Math.Round(importeRecibidoMe - ivaMe, 4, MidpointRounding.AwayFromZero);

        // Con base MXN positiva la tasa sale de MXN; si no, de la base en moneda extranjera.
        var tasaPct = baseImporteMxn > 0 ? DerivarTasaPct(baseImporteMxn, ivaMxn) : DerivarTasaPct(baseImporteMe, ivaMe);

        // The table exists only so NewRow can produce a row with these typed columns. Callers read
        // the row by these column names.
        var table = new DataTable
        {
            Columns =
            {
                { "clave_prod_serv", typeof(string) }, { "clave_unidad", typeof(string) }, { "cantidad", typeof(decimal) },
                { "descripcion", typeof(string) }, { "precio_unitario", typeof(decimal) }, { "precio_unitario_ME", typeof(decimal) },
                { "tasa_impuesto", typeof(decimal) }, { "tasa_IEPS", typeof(decimal) }, { "es_exento_IVA", typeof(bool) },
                { "no_identificacion", typeof(string) }, { "unidad", typeof(string) },
            },
        };

        var row = table.NewRow();
        row["clave_prod_serv"] = opciones.ClaveProdServ;
        row["clave_unidad"] = opciones.ClaveUnidad;
        row["cantidad"] = 1m;
        row["descripcion"] = opciones.Descripcion;
        row["precio_unitario"] = baseImporteMxn;
        row["precio_unitario_ME"] = baseImporteMe;
        row["tasa_impuesto"] = tasaPct;
        row["tasa_IEPS"] = 0m;
        row["es_exento_IVA"] = false;
        // The fixed values here (quantity 1, no IEPS, not exempt, identifier "0", unit "N/A") make
        // the advance a single line whose price equals the whole base.
        row["no_identificacion"] = "0";
        row["unidad"] = "N/A";
        table.Rows.Add(row);

        return new[] { row };
    }

    /// <summary>
    /// A base of zero or less returns rate 0, which keeps the division below from running on zero.
    /// </summary>
    private static decimal DerivarTasaPct(decimal baseAntes, decimal iva)
    {
        if (baseAntes <= 0m)
        {
            return 0m;
        }

        // Example: IVA 80.00 on a base of 1000.00 gives an exact rate of 8.00. IVA 159.99 on
        // 1000.00 gives 16.00.
        var tasaExacta = Math.Round(iva / baseAntes * 100m, 2, MidpointRounding.AwayFromZero);
        var ivaRedondeado = Math.Round(iva, 2, MidpointRounding.AwayFromZero);
        foreach (var catalogo in TasasCatalogoPct)
        {
            // Catalog rates are tried in the order 16, 8, 0. When a base is small, more than one
            // rate can fall within a centavo, and the first one that does wins.
            var ivaCalculado = Math.Round(baseAntes * (catalogo / 100m), 2, MidpointRounding.AwayFromZero);
            // The one-centavo tolerance absorbs rounding in the stored IVA. Example: base 999.99
            // at 16% gives 160.00, which matches a stored 159.99.
            if (Math.Abs(ivaCalculado - ivaRedondeado) <= 0.01m)
            {
                return catalogo;
            }
        }

        return tasaExacta;
    }
}
