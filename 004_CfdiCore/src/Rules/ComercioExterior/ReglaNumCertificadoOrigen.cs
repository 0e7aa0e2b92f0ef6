/*
 * Requires NumCertificadoOrigen when CertificadoOrigen is 1 and forbids it when CertificadoOrigen
 * is 0. Any other CertificadoOrigen value passes without the number being looked at. In both
 * checks, blank or whitespace-only text counts as absent.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CCE118: CertificadoOrigen=1 requiere NumCertificadoOrigen; CertificadoOrigen=0 lo
/// prohíbe. Codigo: CFDI40-CCE-118.
/// </summary>
public sealed class ReglaNumCertificadoOrigen : IReglaSat
{
    public string Codigo => "CFDI40-CCE-118";

    public string Descripcion => "CertificadoOrigen=1 exige NumCertificadoOrigen; CertificadoOrigen=0 lo prohíbe.";

    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Applicability is delegated to AplicaCce.Tiene, the same test every rule in this group uses.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cce = ctx.Factura.ComercioExterior;
        // Computed once and reused by both branches.
        var tieneNum = !string.IsNullOrWhiteSpace(cce.NumCertificadoOrigen);

        if (cce.CertificadoOrigen == 1)
        {
            if (!tieneNum)
                return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                    "CertificadoOrigen=1 exige el atributo NumCertificadoOrigen y está ausente.",
                    datos: new Dictionary<string, object?> { ["certificadoOrigen"] = cce.CertificadoOrigen });
            return ResultadoRegla.Ok(Codigo);
        }

        if (cce.CertificadoOrigen == 0)
        {
            if (tieneNum)
                return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                    $"CertificadoOrigen=0 no admite NumCertificadoOrigen, pero se indicó '{cce.NumCertificadoOrigen}'.",
                    datos: new Dictionary<string, object?> { ["certificadoOrigen"] = cce.CertificadoOrigen });
            return ResultadoRegla.Ok(Codigo);
        }

        // Values other than 0 and 1 are not judged by this rule.
        return ResultadoRegla.Ok(Codigo);
    }
}
