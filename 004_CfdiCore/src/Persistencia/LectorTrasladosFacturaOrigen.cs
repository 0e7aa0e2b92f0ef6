using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Lee el XML de la factura ORIGEN para extraer los impuestos
/// (traslados y retenciones) y su Total. Solo lee; no crea ni modifica.
/// Tolera CFDI 4.0 y 3.3; el ObjetoImp se deriva de los conceptos.
/// </summary>
public static class LectorTrasladosFacturaOrigen
{
    private static readonly XNamespace NsCfdi40 = "http://www.sat.gob.mx/cfd/4";
    private static readonly XNamespace NsCfdi33 = "http://www.sat.gob.mx/cfd/3";

    /// <param name="TotalOrigen">Total del comprobante original.</param>
    /// <param name="Traslados">Impuestos trasladados agregados por (impuesto, tipoFactor, tasa).</param>
    /// <param name="Retenciones">Impuestos retenidos agregados por (impuesto, tipoFactor, tasa).</param>
    public sealed record Resultado(
        decimal TotalOrigen,
        IReadOnlyList<TrasladoOrigenDto> Traslados,
        IReadOnlyList<TrasladoOrigenDto> Retenciones,
        string ObjetoImpDerivado);

    public static Resultado Parsear(string xmlOrigen)
    {
        if (string.IsNullOrWhiteSpace(xmlOrigen))
            throw new FormatException("XML origen vacío.");

        // Si el XML no parsea tal cual, se reintenta tras reparar el mojibake.
        XDocument doc;
        try
        {
            doc = XDocument.Parse(xmlOrigen);
        }
        catch (XmlException)
        {
            try
            {
                // The repair is attempted only after a parse failure. A document that parses with
                // mojibake in its attribute text is not repaired.
                doc = XDocument.Parse(TextoXmlErp.RepararMojibake(xmlOrigen));
            }
            catch (XmlException ex)
            {
                throw new FormatException("XML origen malformado.", ex);
            }
        }

        // The 4.0 namespace is checked first. Everything below uses the namespace actually found,
        // so the 3.3 and 4.0 paths differ only where ns is compared.
        var comprobante = doc.Element(NsCfdi40 + "Comprobante")
                          ?? doc.Element(NsCfdi33 + "Comprobante")
                          ?? throw new FormatException("No se encontró <cfdi:Comprobante> (ni 4.0 ni 3.3).");
        var ns = comprobante.Name.Namespace;

        var totalStr = comprobante.Attribute("Total")?.Value
                       ?? throw new FormatException("<cfdi:Comprobante> sin atributo Total.");
        // Invariant culture expects a dot decimal separator. A non-numeric Total throws
        // FormatException.
        var totalOrigen = decimal.Parse(totalStr, CultureInfo.InvariantCulture);

        // If there is no Conceptos element, this yields an empty list. The ObjetoImp fallback then
        // depends only on the traslados.
        var conceptos = comprobante.Element(ns + "Conceptos")?.Elements(ns + "Concepto").ToList() ?? [];

        List<TrasladoOrigenDto> trasladosComp;
        string objetoImpDerivado;

        // Version 3.3 reads traslados per concept and falls back to the comprobante level only
        // when the concepts yield none. Version 4.0 always takes the comprobante level.
        if (ns == NsCfdi33)
        {
            // 3.3: traslados por concepto, resumidos por (impuesto, tipoFactor, tasa).
            trasladosComp = AgruparPorTasa(TrasladosDeConceptos(conceptos, ns));

            // Defensa por si un 3.3 marca traslado a nivel COMPROBANTE.
            // Sin Base, se deriva como Importe / Tasa.
            if (trasladosComp.Count == 0)
                trasladosComp = AgruparPorTasa((comprobante.Element(ns + "Impuestos")?.Element(ns + "Traslados")?
                    .Elements(ns + "Traslado").Select(LeerImpuesto) ?? [])
                    .Select(t => t.Base == 0m && t.TasaOCuota is > 0m
                        ? t with { Base = decimal.Round(t.Importe / t.TasaOCuota.Value, 2, MidpointRounding.AwayFromZero) }
                        : t));
        }
        else
        {
            // 4.0: impuestos a nivel COMPROBANTE.
            var traslados = (comprobante.Element(ns + "Impuestos")?.Element(ns + "Traslados")?
                .Elements(ns + "Traslado").Select(LeerImpuesto) ?? []).ToList();
            // Impuesto is compared ordinally, which is case-sensitive, while the Exento test on
            // TipoFactor ignores case. A code that differs only in case would therefore not be
            // treated as a duplicate.
            var exentoEnComprobante = traslados.Where(t => EsExento(t.TipoFactor)).Select(t => t.Impuesto).ToHashSet(StringComparer.Ordinal);
            trasladosComp = traslados;
            // Los exentos del concepto que el comprobante ya reporta no se repiten;
            // los que solo viven en conceptos se sintetizan como Exento por impuesto.
            var exentosSinteticos = TrasladosDeConceptos(conceptos, ns)
                .Where(t => EsExento(t.TipoFactor) && !exentoEnComprobante.Contains(t.Impuesto))
                .GroupBy(t => t.Impuesto, StringComparer.Ordinal)
                .Select(g => new TrasladoOrigenDto(g.Key, "Exento", null,
                    g.Sum(x => x.Base), 0m));
            // Exento rows carry no rate and an Importe of zero. Their Base is the sum of the
            // concept bases for that tax, so concepts with bases 100 and 50 give one Exento row
            // with Base 150. Any tax already reported as Exento at the comprobante level is
            // skipped here, so it is never counted twice.
            trasladosComp.AddRange(exentosSinteticos);
        }

        objetoImpDerivado = DerivarObjetoImp(conceptos, trasladosComp);

        // Retenciones: las de cada concepto, agregadas por (impuesto, tipoFactor, tasa).
        var retenciones = (comprobante.Element(ns + "Conceptos")?.Elements(ns + "Concepto")
                .SelectMany(c => c.Element(ns + "Impuestos")?.Element(ns + "Retenciones")?
                    .Elements(ns + "Retencion") ?? Enumerable.Empty<XElement>())
            ?? Enumerable.Empty<XElement>())
            .Select(LeerImpuesto)
            .GroupBy(r => (r.Impuesto, r.TipoFactor, r.TasaOCuota))
            .Select(g => new TrasladoOrigenDto(
                g.Key.Impuesto, g.Key.TipoFactor, g.Key.TasaOCuota,
                g.Sum(x => x.Base), g.Sum(x => x.Importe)))
            .ToList();

        return new Resultado(totalOrigen, trasladosComp, retenciones, objetoImpDerivado);
    }

    // Traslados a nivel concepto.
    private static IEnumerable<TrasladoOrigenDto> TrasladosDeConceptos(List<XElement> conceptos, XNamespace ns) =>
        conceptos.SelectMany(c => c.Element(ns + "Impuestos")?.Element(ns + "Traslados")?
            .Elements(ns + "Traslado") ?? Enumerable.Empty<XElement>()).Select(LeerImpuesto);

    // Agrega por (impuesto, tipoFactor, tasa): suma Base e Importe, conserva el par.
    private static List<TrasladoOrigenDto> AgruparPorTasa(IEnumerable<TrasladoOrigenDto> ts) =>
        ts.GroupBy(t => (t.Impuesto, t.TipoFactor, t.TasaOCuota))
          .Select(g => new TrasladoOrigenDto(
              g.Key.Impuesto, g.Key.TipoFactor, g.Key.TasaOCuota,
              g.Sum(x => x.Base), g.Sum(x => x.Importe)))
          .ToList();

    private static bool EsExento(string tipoFactor) =>
        string.Equals(tipoFactor, "Exento", StringComparison.OrdinalIgnoreCase);

    // ObjetoImp de los conceptos por prioridad 02, 03, 04, 01; si ningún concepto
    // lo trae, 02 cuando hay traslados y 01 si no.
    private static string DerivarObjetoImp(List<XElement> conceptos, List<TrasladoOrigenDto> traslados)
    {
        var conValor = conceptos
            .Select(c => c.Attribute("ObjetoImp")?.Value?.Trim())
            .Where(v => !string.IsNullOrEmpty(v))
            .ToHashSet(StringComparer.Ordinal);

        // When concepts disagree, the precedence is fixed. A single concept with 02 makes the
        // whole invoice 02, even if the others are 01.
        if (conValor.Contains("02")) return "02";
        if (conValor.Contains("03")) return "03";
        if (conValor.Contains("04")) return "04";
        if (conValor.Contains("01")) return "01";
        // This fallback only runs when no concept has a non-blank ObjetoImp. A synthetic Exento
        // row still counts as a traslado and gives 02.
        return traslados.Count > 0 ? "02" : "01";
    }

    /// <summary>
    /// If Base or Importe is missing, it reads as 0 and TasaOCuota reads as null. Grouping keys
    /// treat a null rate as its own group. Any value present must use invariant culture, so
    /// "0.160000" parses but a comma decimal throws FormatException.
    /// </summary>
    private static TrasladoOrigenDto LeerImpuesto(XElement t) => new(
        t.Attribute("Impuesto")?.Value ?? "",
        t.Attribute("TipoFactor")?.Value ?? "",
        t.Attribute("TasaOCuota") is { } tasa ? decimal.Parse(tasa.Value, CultureInfo.InvariantCulture) : null,
        t.Attribute("Base") is { } b ? decimal.Parse(b.Value, CultureInfo.InvariantCulture) : 0m,
        t.Attribute("Importe") is { } i ? decimal.Parse(i.Value, CultureInfo.InvariantCulture) : 0m);
}
