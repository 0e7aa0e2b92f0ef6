/*
 * Checks a transfer CFDI's Carta Porte so that every location typed exactly "Destino" has a
 * date/time strictly later than every location typed exactly "Origen". Location types other than
 * these two are ignored. Validar dereferences Traslado and CartaPorte with null-forgiving
 * operators, so it relies on AplicaA having returned true first.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

public sealed class ReglaCartaPorteFechasOrigenAntesDestino : IReglaSat
{
    public string Codigo => "CFDI40-CP-UBI-004";
    public string Descripcion => "Carta Porte: la fecha/hora de cada Destino debe ser posterior a la de los Origen.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cp   = ctx.Traslado!.CartaPorte!;
        var orig = cp.Ubicaciones.Where(u => u.TipoUbicacion == "Origen").ToList();
        var dest = cp.Ubicaciones.Where(u => u.TipoUbicacion == "Destino").ToList();

        // Each destination is compared with each origin, so one early destination fails the rule,
        // and equal timestamps fail because the test is strict. With no origins or no
        // destinations, All is vacuously true and the rule passes. Example: origins 08:00 and
        // 10:00 with destinations 09:00 and 12:00 fail, because 09:00 is not after 10:00.
        bool todosDestinosPosteriores = dest.All(d => orig.All(o => d.FechaHoraSalidaLlegada > o.FechaHoraSalidaLlegada));
        if (todosDestinosPosteriores)
            return ResultadoRegla.Ok(Codigo);

        // ¿Algún destino no es posterior a algún origen?
        DateTime? origenMax = orig.Count > 0 ? orig.Max(o => o.FechaHoraSalidaLlegada) : null;
        // The failure reports the latest origin and the earliest destination in round-trip "o"
        // format; in the example above these are 10:00 and 09:00.
        DateTime? destinoMin = dest.Count > 0 ? dest.Min(d => d.FechaHoraSalidaLlegada) : null;

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"La fecha/hora mínima de Destino ({destinoMin:o}) no es posterior a la " +
            $"fecha/hora máxima de Origen ({origenMax:o}).",
            "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Ubicaciones/cartaporte31:Ubicacion/@FechaHoraSalidaLlegada",
            new Dictionary<string, object?>
            {
                ["fechaOrigenMax"]  = origenMax?.ToString("o") ?? "(sin Origen)",
                ["fechaDestinoMin"] = destinoMin?.ToString("o") ?? "(sin Destino)",
            });
    }
}
