/*
 * Wraps the stamping and cancellation operations behind one entry point and turns their results
 * into transport-ready records. Stamping resolves an ITimbrador for the requested document type
 * and forwards folio, environment and relation to it. Cancellation goes straight to the single
 * ICancelador. In both paths, raw XML byte arrays come back as Base64 strings, and the folio and
 * type of the request are echoed in the result.
 */
using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
using Cfdi.Core.Resultados;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Servicios;

public sealed class FachadaTimbrado : IFachadaTimbrado
{
    private readonly ITimbradorFactory _timbradores;
    private readonly ICancelador _cancelador;
    private readonly ILogger<FachadaTimbrado> _log;

    public FachadaTimbrado(ITimbradorFactory timbradores, ICancelador cancelador, ILogger<FachadaTimbrado> log)
    {
        _timbradores = timbradores;
        _cancelador = cancelador;
        _log = log;
    }

    public async Task<ResultadoFachadaTimbrado> TimbrarAsync(
        TipoComprobante tipo,
        int folio,
        AmbientePacSolicitado ambiente = AmbientePacSolicitado.Auto,
        RelacionSolicitada? relacion = null,
        CancellationToken ct = default)
    {
        _log.LogInformation("Fachada: TimbrarAsync {Tipo} {Folio} ambiente={Ambiente} relacion={Relacion}",
            tipo, folio, ambiente, relacion is null ? "(ninguna)" : $"{relacion.TipoRelacion}->{relacion.RelacionadoFolio}");

        // The type chooses which stamper handles the folio, so adding a TipoComprobante needs a
        // matching entry in the factory.
        ITimbrador timbrador = _timbradores.Resolver(tipo);
        ResultadoTimbrado resultado = await timbrador.TimbrarAsync(folio, ambiente, relacion, ct).ConfigureAwait(false);

        // ErroresValidacion is null when the stamper returned no validation block, and otherwise
        // holds one "CodigoRegla: Mensaje" string per failure.
        return new ResultadoFachadaTimbrado(
            Estado: resultado.Estado,
            Uuid: resultado.Uuid,
            MensajeError: resultado.MensajeError,
            XmlTimbradoBase64: resultado.XmlTimbrado is null ? null : Convert.ToBase64String(resultado.XmlTimbrado),
            CodigoErrorPac: resultado.CodigoErrorPac,
            ErroresValidacion: resultado.Validacion?.Fallas.Select(e => $"{e.CodigoRegla}: {e.Mensaje}").ToList(),
            Folio: folio,
            Tipo: tipo);
    }

    public async Task<ResultadoFachadaCancelacion> CancelarAsync(
        TipoComprobante tipo,
        int folio,
        string usuario,
        string motivo,
        string? uuidSustituto,
        CancellationToken ct = default)
    {
        _log.LogInformation("Fachada: CancelarAsync {Tipo} {Folio} motivo={Motivo}", tipo, folio, motivo);
        ResultadoCancelacion r = await _cancelador.CancelarAsync(tipo, folio, usuario, motivo, uuidSustituto, ct).ConfigureAwait(false);

        // The reported motive and substitute come from the canceller once it reports a sent
        // motive. If MotivoEnviado is set, UuidSustituto becomes SustitutoEnviado even when that
        // is null and the caller passed a substitute. If MotivoEnviado is null, both fields echo
        // the request.
        return new ResultadoFachadaCancelacion(
            r.Aceptada,
            r.CodigoEstatus,
            r.Mensaje,
            r.AcuseXml is null ? null : Convert.ToBase64String(r.AcuseXml),
            folio,
            tipo,
            Motivo: r.MotivoEnviado ?? motivo,
            UuidSustituto: r.MotivoEnviado is null ? uuidSustituto : r.SustitutoEnviado,
            RechazoDefinitivo: r.RechazoDefinitivo,
            FalloTransiente: r.FalloTransiente,
            NoSeLlamoAlPac: r.NoSeLlamoAlPac);
    }
}
