/*
 * Checks the format of the third-party data on each Factura concept: the RFC through
 * FormatosRfc.EsValido, a non-blank Nombre of at most 300 characters, and a DomicilioFiscal of
 * exactly five digits. The three checks run in that order and only the first failing one is
 * reported, so a concept with both a bad RFC and a bad postal code yields only the RFC message.
 * Validar returns at the first failing concept, so later concepts are not checked. The failure
 * data always carries all three raw values, with nulls shown as empty strings.
 */
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Comunes;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-ACT-005: Formato de RFC, Nombre y DomicilioFiscal en ACuentaTerceros.
/// </summary>
public sealed class ReglaACuentaTercerosFormato : IReglaSat
{
    /// <summary>
    /// Anchored at both ends, so "06600" matches while "6600", "066001" and "06600-1" do not.
    /// </summary>
    private static readonly Regex CodigoPostal = new(@"^\d{5}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public string Codigo => "CFDI40-F-ACT-005";
    public string Descripcion => "ACuentaTerceros: RFC formato t_RFC, Nombre 1..300, DomicilioFiscal CP 5 dígitos.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
           && ctx.Factura is not null
           && ctx.Factura.Conceptos.Any(c => c.AcuentaTerceros is not null);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        foreach (var c in f.Conceptos)
        {
            var a = c.AcuentaTerceros;
            if (a is null) continue;

            string? detalle = null;

            if (!FormatosRfc.EsValido(a.Rfc))
                detalle = $"RfcACuentaTerceros='{a.Rfc}' no cumple el patrón t_RFC.";
            else if (string.IsNullOrWhiteSpace(a.Nombre) || a.Nombre.Length > 300)
                detalle = "NombreACuentaTerceros debe tener entre 1 y 300 caracteres.";
            else if (a.DomicilioFiscal is null || !CodigoPostal.IsMatch(a.DomicilioFiscal))
                detalle = $"DomicilioFiscalACuentaTerceros='{a.DomicilioFiscal}' debe ser un código postal de 5 dígitos.";

            if (detalle is not null)
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    detalle,
                    xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:ACuentaTerceros",
                    datos: new Dictionary<string, object?>
                    {
                        ["rfcACuentaTerceros"] = a.Rfc ?? string.Empty,
                        ["nombreACuentaTerceros"] = a.Nombre ?? string.Empty,
                        ["domicilioFiscalACuentaTerceros"] = a.DomicilioFiscal ?? string.Empty
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
