/*
 * Checks that a factura whose InformacionGlobal declares bimestral periodicity '05' comes from an
 * emitter with RegimenFiscal '621'. AplicaA admits only facturas with InformacionGlobal and
 * Periodicidad '05', so Validar only compares the emitter's regime and returns Ok or a Fatal Falla
 * aimed at Emisor/@RegimenFiscal.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Una factura de periodicidad bimestral (Periodicidad='05' con Meses 13..18) sólo
/// la pueden emitir emisores del Régimen Simplificado de Confianza (RESICO). Un
/// contribuyente con otro régimen no es elegible para el régimen bimestral.
///
/// Código registrado: CFDI40-F-IG-007.
/// </summary>
public sealed class ReglaInformacionGlobalBimestralResico : IReglaSat
{
    private const string PeriodicidadBimestral = "05";
    private const string RegimenResico = "621";   // RESICO

    public string Codigo => "CFDI40-F-IG-007";
    public string Descripcion =>
        $"InformacionGlobal.Periodicidad='{PeriodicidadBimestral}' (Bimestral) exige " +
        $"Emisor.RegimenFiscal='{RegimenResico}' (RESICO).";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The == test is ordinal and case-sensitive, and a null Periodicidad leaves the rule inert.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.InformacionGlobal is not null
        && ctx.Factura.InformacionGlobal.Periodicidad == PeriodicidadBimestral;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // The null-forgiving operator depends on AplicaA having returned true first; without a
        // Factura this line would throw.
        var regimenEmisor = ctx.Factura!.Emisor.RegimenFiscal;

        // Exact ordinal match, so null, "0621" or " 621" all fall through to the failure.
        if (regimenEmisor == RegimenResico)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // A null regime prints as '' in the message and is stored as an empty string in the data.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"InformacionGlobal.Periodicidad='{PeriodicidadBimestral}' (Bimestral) solo " +
            $"es válida para emisores RESICO ({RegimenResico}); Emisor.RegimenFiscal='{regimenEmisor}'.",
            "/cfdi:Comprobante/cfdi:Emisor/@RegimenFiscal",
            new Dictionary<string, object?>
            {
                ["periodicidad"]   = PeriodicidadBimestral,
                ["regimenEmisor"]  = regimenEmisor ?? string.Empty,
                ["regimenEsperado"] = RegimenResico,
            });
    }
}
