/*
 * Checks the cancellation follow-up state machine against SAT query results, and checks the rule
 * that decides whether a cancellation may be requested again. Each InlineData row holds the
 * current state, the SAT state, the SAT status text, a mirror flag, a grace-exhausted flag and the
 * expected next state.
 */
using Cfdi.Core.Modelo;
using Cfdi.Core.Sat;
using Cfdi.Core.Servicios;

namespace Cfdi.Tests.Core;

public class SeguimientoCancelacionReglasTests
{
    /// <summary>
    /// Builds a SAT query result with only the state and the optional status filled in.
    /// </summary>
    private static EstadoSatCfdi Sat(EstadoSat estado, string? estatus = null) => new(estado, estatus, null, null);

    [Theory]
    [InlineData(EstadoSeguimientoCancelacion.Confirmada, EstadoSat.NoEncontrado, null, false, false, EstadoSeguimientoCancelacion.Confirmada)]
    [InlineData(EstadoSeguimientoCancelacion.Solicitada, EstadoSat.NoEncontrado, null, false, false, EstadoSeguimientoCancelacion.NoEncontrada)]
    [InlineData(EstadoSeguimientoCancelacion.Solicitada, EstadoSat.Cancelado, null, true, false, EstadoSeguimientoCancelacion.Confirmada)]
    [InlineData(EstadoSeguimientoCancelacion.Solicitada, EstadoSat.Cancelado, null, false, false, EstadoSeguimientoCancelacion.Confirmable)]
    [InlineData(EstadoSeguimientoCancelacion.Solicitada, EstadoSat.Vigente, "En proceso", false, true, EstadoSeguimientoCancelacion.EnProceso)]
    [InlineData(EstadoSeguimientoCancelacion.EnProceso, EstadoSat.Vigente, "Solicitud rechazada", false, true, EstadoSeguimientoCancelacion.Rechazada)]
    [InlineData(EstadoSeguimientoCancelacion.Solicitada, EstadoSat.Vigente, null, true, false, EstadoSeguimientoCancelacion.ExposicionLegal)]
    [InlineData(EstadoSeguimientoCancelacion.Solicitada, EstadoSat.Vigente, null, false, false, EstadoSeguimientoCancelacion.Solicitada)]
    [InlineData(EstadoSeguimientoCancelacion.Solicitada, EstadoSat.Vigente, null, false, true, EstadoSeguimientoCancelacion.ExposicionLegal)]
    public void La_maquina_de_estados_sigue_la_respuesta_del_SAT(
        EstadoSeguimientoCancelacion actual, EstadoSat estado, string? estatus, bool espejo, bool graciaAgotada, EstadoSeguimientoCancelacion esperado)
        => Assert.Equal(esperado, MaquinaEstadoCancelacion.Transicionar(actual, Sat(estado, estatus), espejo, graciaAgotada));

    [Fact]
    public void La_resolicitud_se_niega_a_lo_cerrado_lo_ya_cancelado_lo_incompleto_y_lo_que_el_SAT_no_encuentra()
    {
        const string uuid = "0F6A1D3C-5B2E-4C7A-9E11-3D2B7A6C9F01";
        // The emisor and receptor RFCs are fixed, and the uuid and total default to valid values,
        // so each assertion changes one thing.
        DecisionResolicitud Decidir(EstadoSeguimientoCancelacion actual, EstadoSat sat, string u = uuid, decimal? total = 10m)
            => ReglaResolicitudCancelacion.Decidir(actual, Sat(sat), u, "EKU9003173C9", "XIA190128J61", total);

        // These are refused in turn: an abandoned follow-up, an already cancelled comprobante, a
        // missing total, a malformed uuid and a SAT not-found; only a rejected follow-up on a
        // vigente comprobante with valid data proceeds.
        Assert.False(Decidir(EstadoSeguimientoCancelacion.Abandonada, EstadoSat.Vigente).Procede);
        Assert.False(Decidir(EstadoSeguimientoCancelacion.Rechazada, EstadoSat.Cancelado).Procede);
        Assert.False(Decidir(EstadoSeguimientoCancelacion.Rechazada, EstadoSat.Vigente, total: null).Procede);
        Assert.False(Decidir(EstadoSeguimientoCancelacion.Rechazada, EstadoSat.Vigente, u: "no-es-uuid").Procede);
        Assert.False(Decidir(EstadoSeguimientoCancelacion.Rechazada, EstadoSat.NoEncontrado).Procede);
        Assert.True(Decidir(EstadoSeguimientoCancelacion.Rechazada, EstadoSat.Vigente).Procede);
    }
}
