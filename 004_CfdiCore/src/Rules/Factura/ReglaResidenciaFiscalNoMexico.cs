using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-RES-003 — Si el Receptor declara <c>ResidenciaFiscal</c> (CFDI 4.0,
/// atributo condicionado), su valor <strong>no</strong> puede ser el país <c>"MEX"</c>:
/// una persona residente en México no se declara residente fiscal extranjero.
///
/// <para>
/// Severidad <strong>Fatal</strong>. La regla es presence-conditional: solo aplica cuando el
/// campo viene con contenido; un <c>ResidenciaFiscal</c> ausente no la dispara (si se
/// quisiera cruzar ausencia de residencia con país de domicilio extranjero, eso es otra regla).
/// </para>
/// </summary>
public sealed class ReglaResidenciaFiscalNoMexico : IReglaSat
{
    private const string ResidenciaMexico = "MEX";

    public string Codigo => "CFDI40-F-RES-003";
    public string Descripcion => "Receptor.ResidenciaFiscal, si se declara, no puede ser 'MEX'.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && !string.IsNullOrWhiteSpace(ctx.Factura.Receptor.ResidenciaFiscal);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var receptor = factura.Receptor;
        var valor = receptor.ResidenciaFiscal ?? string.Empty;

        // Case-insensitive comparison, so "mex" fails too, but " MEX" with a space passes because
        // the value is not trimmed.
        if (!string.Equals(valor, ResidenciaMexico, StringComparison.OrdinalIgnoreCase))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"Receptor.ResidenciaFiscal='{valor}' no es válido: 'MEX' no se permite. " +
                     "Un receptor residente en México no debe declarar ResidenciaFiscal.",
            xpath: "/cfdi:Comprobante/cfdi:Receptor/@ResidenciaFiscal",
            datos: new Dictionary<string, object>
            {
                ["rfcReceptor"] = receptor.Rfc ?? string.Empty,
                ["residenciaFiscal"] = valor
            });
    }
}
