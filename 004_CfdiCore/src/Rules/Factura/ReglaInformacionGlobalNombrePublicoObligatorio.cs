using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Cuando se declara InformacionGlobal, el SAT exige
/// Receptor.Nombre='PÚBLICO EN GENERAL' (con o sin acentos). Sin este chequeo
/// un XML con Nombre arbitrario supera la validación local pero
/// es rechazado por el PAC.
///
/// Código registrado: CFDI40-F-IG-006.
/// </summary>
public sealed class ReglaInformacionGlobalNombrePublicoObligatorio : IReglaSat
{
    public string Codigo => "CFDI40-F-IG-006";

    public string Descripcion =>
        "Cuando hay InformacionGlobal, el Nombre del receptor debe ser 'PÚBLICO EN GENERAL'.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The presence of the node alone triggers this check. The RFC is checked separately by IG-005,
    /// and the reverse direction is checked by PUB-001.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.InformacionGlobal is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var nombre = ctx.Factura!.Receptor.Nombre;

        // Accent and spelling tolerance live in NombrePublicoEnGeneral. PUB-001 uses the same
        // helper, so both rules accept exactly the same names.
        if (NombrePublicoEnGeneral.Es(nombre))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The message quotes the accented form, while the data carries the unaccented one; both
        // are accepted.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            "Cuando el comprobante incluye InformacionGlobal, el Nombre del receptor debe " +
            $"ser 'PÚBLICO EN GENERAL' (con o sin acentos; recibido '{nombre}').",
            "/cfdi:Comprobante/cfdi:Receptor/@Nombre",
            new Dictionary<string, object?>
            {
                ["nombreReceptorActual"] = nombre,
                ["nombreReceptorEsperado"] = "PUBLICO EN GENERAL",
                ["informacionGlobalPresente"] = true,
            });
    }
}
