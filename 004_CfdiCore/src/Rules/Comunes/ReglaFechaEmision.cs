using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla de reclasificación — CFDI40-COM-FEC-001 (esencial CASH-FIRO).
/// La <c>Fecha</c> del comprobante debe estar dentro de la ventana permitida por el SAT:
/// no más de 72 horas <b>adelante</b> del ahora y no más de 30 días <b>atrás</b>.
///
/// <para>
/// <b>Cobertura:</b> Factura.Fecha, Pago.Fecha, Traslado.Fecha, Documento.Fecha.
/// </para>
///
/// <para>
/// <b>Reloj:</b> se inyecta vía <c>Func&lt;DateTime&gt;</c> para tests deterministas.
/// </para>
/// </summary>
public sealed class ReglaFechaEmision : IReglaSat
{
    /// <summary>Ventana de tolerancia futura aceptada por el SAT.</summary>
    public static readonly TimeSpan ToleranciaFuturo = TimeSpan.FromHours(72);

    /// <summary>Ventana de tolerancia pasada aceptada por el SAT.</summary>
    public static readonly TimeSpan ToleranciaPasado = TimeSpan.FromDays(30);

    private readonly Func<DateTime> _ahora;

    /// <summary>Constructor por defecto: usa <c>DateTime.Now</c> del sistema.</summary>
    public ReglaFechaEmision()
        : this(() => DateTime.Now)
    {
    }

    /// <summary>Constructor con reloj inyectado (para tests).</summary>
    public ReglaFechaEmision(Func<DateTime> ahora)
    {
        ArgumentNullException.ThrowIfNull(ahora);
        _ahora = ahora;
    }

    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-FEC-001";

    /// <inheritdoc />
    public string Descripcion => "La Fecha del comprobante debe estar dentro de la ventana SAT (≤72h futuro, ≤30 días pasado).";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;
    public bool AplicaA(ContextoCfdi ctx) => ExtraerFecha(ctx) is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var fecha = ExtraerFecha(ctx)!.Value;
        // The clock is read once so both checks compare against the same instant.
        var ahora = _ahora();

        // Strict comparison: exactly 72 hours ahead still passes. Example: now 10:00 day 1, date
        // 10:00 day 4 is accepted, 10:01 is rejected.
        if (fecha > ahora + ToleranciaFuturo)
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"La Fecha del comprobante ({fecha:yyyy-MM-ddTHH:mm:ss}) está más de 72 horas en el futuro " +
                $"respecto al ahora ({ahora:yyyy-MM-ddTHH:mm:ss}).",
                null,
                new Dictionary<string, object>
                {
                    ["fecha"] = fecha.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["ahora"] = ahora.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["delta"] = (fecha - ahora).ToString()
                });
        }

        // Exactly 30 days back still passes; one second more fails.
        if (fecha < ahora - ToleranciaPasado)
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"La Fecha del comprobante ({fecha:yyyy-MM-ddTHH:mm:ss}) está más de 30 días en el pasado " +
                $"respecto al ahora ({ahora:yyyy-MM-ddTHH:mm:ss}).",
                null,
                new Dictionary<string, object>
                {
                    ["fecha"] = fecha.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["ahora"] = ahora.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["delta"] = (ahora - fecha).ToString()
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
        _ => null
    };
}
