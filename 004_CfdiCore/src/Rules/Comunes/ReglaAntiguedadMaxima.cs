using Cfdi.Core.Abstractions;
using Cfdi.Core.Abstractions.Codigos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla que rechaza comprobantes con más de 72 horas de antigüedad respecto al
/// momento de validar. El PAC EdiCom rechaza esos comprobantes con cod=401.
///
/// <para>
/// La clock se inyecta para hacer testeable la regla con tiempos congelados.
/// </para>
/// </summary>
public sealed class ReglaAntiguedadMaxima : IReglaSat
{
    /// <summary>Límite de antigüedad SAT.</summary>
    public static readonly TimeSpan LimiteSat = TimeSpan.FromHours(72);

    /// <summary>
    /// This is a source of the current time that tests can replace. The default uses local
    /// DateTime.Now, so the document Fecha is compared as local time, without any time-zone
    /// conversion.
    /// </summary>
    private readonly Func<DateTime> _ahora;

    public ReglaAntiguedadMaxima()
        : this(static () => DateTime.Now) { }

    public ReglaAntiguedadMaxima(Func<DateTime> ahora)
    {
        ArgumentNullException.ThrowIfNull(ahora);
        _ahora = ahora;
    }

    public string Codigo => "CFDI40-COM-FEC-002";
    public string Descripcion => "El comprobante no debe tener más de 72 horas de antigüedad respecto al ahora (límite SAT pre-PAC).";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;
    public bool AplicaA(ContextoCfdi ctx) => ExtraerFecha(ctx) is not null;

    /// <summary>
    /// AplicaA lets through only the types ExtraerFecha reads a date from, so the forced Value holds.
    /// </summary>
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var fechaDoc = ExtraerFecha(ctx)!.Value;
        var ahora = _ahora();
        var antiguedad = ahora - fechaDoc;

        // Exactly 72h passes, and anything strictly beyond it fails. A future date gives a
        // negative age and passes.
        if (antiguedad > LimiteSat)
        {
            var horas = antiguedad.TotalHours;
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                mensaje: $"Comprobante con {horas:F1}h de antigüedad excede el límite SAT de 72h. "
                       + $"PAC EdiCom rechazará con cod=401.",
                xpath: null,
                datos: new Dictionary<string, object?>
                {
                    ["horasAntiguedad"] = Math.Round(horas, 2),
                    ["limiteSatHoras"] = LimiteSat.TotalHours,
                    ["fecha"] = fechaDoc.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["ahora"] = ahora.ToString("yyyy-MM-ddTHH:mm:ss"),
                });
        }
        return ResultadoRegla.Ok(Codigo);
    }

    private static DateTime? ExtraerFecha(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura => ctx.Factura?.Fecha,
        TipoComprobante.Pago => ctx.Pago?.Fecha,
        TipoComprobante.Traslado => ctx.Traslado?.Fecha,
        TipoComprobante.Documento => ctx.Documento?.Fecha,
        _ => null,
    };
}
