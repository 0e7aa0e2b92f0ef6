using System.Globalization;
using Cfdi.Core.Modelo;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Formateo de datos del análisis para mostrarlos en la vista previa: importes, fechas y la descripción legible de un
/// impuesto. Usa la cultura de México, la convención del SAT.
/// </summary>
internal static class FormatoVista
{
    /// <summary>
    /// Cultura mexicana, la convención del SAT (miles separados por ",", punto decimal).
    /// </summary>
    private static readonly CultureInfo CulturaMx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// These are fixed Spanish abbreviations, so the date reads the same whatever the PC's culture
    /// is. Months 1 to 12 map to indexes 0 to 11.
    /// </summary>
    private static readonly string[] Meses =
        ["Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic"];

    /// <summary>
    /// Importe en pesos con coma de miles y dos decimales. Se incluye la moneda al final cuando viene informada, así un
    /// USD no se confunde con un MXN.
    /// </summary>
    /// <param name="v">Valor - requerido.</param>
    /// <param name="moneda">Moneda del comprobante (<c>MXN</c>, <c>USD</c>) - puede ir vacía.</param>
    internal static string Importe(decimal v, string moneda) =>
        (v.ToString("N2", CulturaMx) + " " + moneda).Trim();

    /// <summary>
    /// Número con coma de miles y los decimales indicados (la cantidad lleva más precisión que un importe).
    /// </summary>
    internal static string Numero(decimal v, int decimales) => v.ToString("N" + decimales, CulturaMx);

    /// <summary>
    /// Fecha legible del comprobante. Español fijo, no el idioma de la PC.
    /// </summary>
    internal static string Fecha(DateTime f) =>
        $"{f.Day:00} {Meses[f.Month - 1]} {f.Year:0000} {f.Hour:00}:{f.Minute:00}";

    /// <summary>
    /// Describe un impuesto de un concepto con el significado del catálogo SAT: «IVA 16% 75.61», «Ret ISR 10% 3.97».
    /// </summary>
    internal static string Describir(ImpuestoDto i, string prefijo)
    {
        // Keys outside the three known SAT codes are shown raw, so an unknown key still appears.
        var nombre = i.Clave switch
        {
            "001" => "ISR",
            "002" => "IVA",
            "003" => "IEPS",
            _ => i.Clave,
        };

        // An exempt tax shows neither rate nor amount, only the name and "Exento".
        if (string.Equals(i.TipoFactor, "Exento", StringComparison.OrdinalIgnoreCase))
        {
            return prefijo + nombre + " Exento";
        }

        // La tasa ya viene en fracción (0.16); en pantalla se lee como porcentaje (16%).
        string tasa = i.TasaOCuota is { } t ? (t * 100m).ToString("0.##", CulturaMx) + "%" : string.Empty;
        return $"{prefijo}{nombre} {tasa} {i.Importe.ToString("N2", CulturaMx)}".Trim();
    }

    /// <summary>
    /// Resume en pocas líneas los impuestos de un concepto: los trasladados y, si los tiene, los retenidos.
    /// </summary>
    internal static string Resumir(
        IReadOnlyList<ImpuestoDto> trasladados,
        IReadOnlyList<ImpuestoDto> retenidos)
    {
        // Transferred taxes always come first, then withheld ones with the "Ret " prefix. Blank
        // descriptions are dropped so no empty item sits between separators. With no taxes the
        // result is an empty string.
        return string.Join(
            " · ",
            trasladados.Select(t => Describir(t, string.Empty))
                .Concat(retenidos.Select(r => Describir(r, "Ret "))).Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// Pasa los conceptos del comprobante a sus filas formateadas para la tabla de la pestaña Factura.
    /// </summary>
    internal static IReadOnlyList<ConceptoVista> Conceptos(IReadOnlyList<ConceptoDto> conceptos)
    {
        // Quantity keeps three decimals while money keeps two. Optional fields that are null
        // become empty strings so the table never receives null.
        return conceptos.Select(c => new ConceptoVista(
            ClaveProdServ: c.ClaveProdServ,
            NoIdentificacion: c.NumeroIdentificacion ?? string.Empty,
            Cantidad: Numero(c.Cantidad, 3),
            ClaveUnidad: c.ClaveUnidad,
            Unidad: c.Unidad ?? string.Empty,
            Descripcion: c.Descripcion,
            ValorUnitario: Numero(c.ValorUnitario, 2),
            Descuento: Numero(c.Descuento, 2),
            Importe: Numero(c.Importe, 2),
            ObjetoImp: c.ObjetoImp,
            Impuestos: Resumir(c.ImpuestosTrasladados, c.ImpuestosRetenidos))).ToList();
    }
    /// <summary>
    /// Pasa los datos del emisor del comprobante a su ficha formateada para la vista previa.
    /// </summary>
    internal static SeccionVista Emisor(EmisorDto e) => new(
        "Emisor",
        new List<(string, string)>
        {
            ("RFC", ClavesSat.Rfc(e.Rfc)),
            ("Nombre", e.Nombre),
            ("Régimen fiscal", ClavesSat.RegimenFiscal(e.RegimenFiscal)),
        });

    /// <summary>
    /// Pasa los datos del receptor y el uso del CFDI a su ficha formateada para la vista previa.
    /// </summary>
    internal static SeccionVista Receptor(ReceptorDto r, string usoCfdi) => new(
        "Receptor",
        new List<(string, string)>
        {
            ("RFC", ClavesSat.Rfc(r.Rfc)),
            ("Nombre", r.Nombre),
            ("Domicilio fiscal (CP)", r.DomicilioFiscalReceptor),
            ("Régimen fiscal", ClavesSat.RegimenFiscal(r.RegimenFiscalReceptor)),
            ("Uso del CFDI", ClavesSat.UsoCfdi(usoCfdi)),
            ("Residencia fiscal", r.ResidenciaFiscal),
            ("Registro tributario", r.NumRegIdTrib),
        });

}
