/*
 * Requires a CURP in the complement's issuer data when the invoice issuer's RFC is 13 characters
 * long. An RFC of any other length passes without the CURP being read.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-124 — Si el emisor es persona física (RFC de 13 caracteres), el complemento
/// debe declarar su CURP.
/// </summary>
public sealed class ReglaEmisorCurpPersonaFisica : IReglaSat
{
    public string Codigo => "CFDI40-CCE-124";
    public string Descripcion => "Emisor persona física (RFC de 13 caracteres) debe declarar CURP.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        var cce = f.ComercioExterior!;
        var rfcEmisor = f.Emisor.Rfc;
        // Only the length of the RFC is tested, not its content. A 12-character RFC returns Ok
        // here, and a 13-character one goes on to the CURP check.
        if (rfcEmisor.Length != 13) return ResultadoRegla.Ok(Codigo);  // persona moral, no aplica

        // The RFC comes from the invoice issuer, but the CURP comes from the complement's issuer.
        // A null, empty or whitespace-only CURP fails.
        if (!string.IsNullOrWhiteSpace(cce.Emisor.Curp)) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"El emisor '{rfcEmisor}' es persona física (RFC de 13 caracteres) y debe declarar CURP.", null,
            new Dictionary<string, object> { ["rfc"] = rfcEmisor });
    }
}
