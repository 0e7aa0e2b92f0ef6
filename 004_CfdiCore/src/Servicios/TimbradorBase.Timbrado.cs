using System.Diagnostics;
using System.Globalization;
using System.Xml;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
using Cfdi.Core.Resultados;
using Cfdi.Core.Timbrado;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Servicios;

/// <summary>
/// The stamping flow: company and CSD, DTO, requested relation, XML, validation before and after
/// sealing, the ledger claim with the pre-timbre kept (ledger and disk), the send marker, the PAC,
/// the save and the ledger marked TIMBRADO. An expired earlier claim is first asked of the PAC, an
/// orphan is recovered instead of stamped again, and a failed save is enrolled for recovery.
/// </summary>
public abstract partial class TimbradorBase<TDto>
{
    private async Task<ResultadoTimbrado> TimbrarInternoAsync(
        int folio, AmbientePacSolicitado ambiente, RelacionSolicitada? relacion, CancellationToken ct)
    {
        TDto? dto;
        string? uuidFiscal;
        try
        {
            dto = await ObtenerDtoAsync(folio, ct).ConfigureAwait(false);
            uuidFiscal = await ObtenerUuidFiscalAsync(folio, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "{Tipo} folio {Folio}: no se pudo leer el comprobante", Tipo, folio);
            return ResultadoTimbrado.ErrorInterno($"No se pudo leer {Tipo} folio {folio}: {ex.Message}");
        }

        // A folio whose fiscal row already holds a UUID is never stamped again.
        if (!string.IsNullOrWhiteSpace(uuidFiscal))
        {
            return ResultadoTimbrado.YaTimbrado(uuidFiscal!.Trim());
        }
        if (dto is null)
        {
            return ResultadoTimbrado.ErrorInterno($"{Tipo} folio {folio} no existe o no es timbrable.");
        }

        if (relacion is not null)
        {
            try
            {
                dto = await AplicarRelacionAsync(dto, relacion, ct).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex)
            {
                return ResultadoTimbrado.ErrorInterno(ex.Message);
            }
        }

        var (rfc, folioNumerico, fecha) = ExtraerEncabezado(dto);
        ConfiguracionEmpresa cfg;
        try
        {
            cfg = await ResolverConfiguracionAsync(rfc, folio, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ResultadoTimbrado.ErrorInterno($"No hay configuración de la empresa {rfc}: {ex.Message}");
        }
        var esPruebas = _resolutorAmbiente.EsAmbientePruebas(cfg.EnProduccion, ambiente);

        // The ledger may hold a UUID with no fiscal row (stamped, save lost): recover it, don't stamp.
        var huerfano = await RecuperarHuerfanoAsync(folioNumerico, rfc, cfg, ct).ConfigureAwait(false);
        if (huerfano is not null)
        {
            return huerfano;
        }

        // First pass on the unsealed XML: the rules over the DTO; those over the seal wait for it.
        var contexto = await CrearContextoAsync(dto, ct).ConfigureAwait(false);
        var xml = ConstruirXml(dto);
        var validacion = _validador.Validar(contexto with { Xml = xml });
        if (validacion.TieneErrores)
        {
            return await RechazarPorValidacionAsync(validacion, esPruebas, folioNumerico, rfc, PasadaValidacion.PreSellado, ct).ConfigureAwait(false);
        }

        try
        {
            _sellador.Sellar(xml, cfg.Certificado);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "{Tipo} folio {Folio}: no se pudo sellar", Tipo, folioNumerico);
            await RegistrarErrorAsync(esPruebas, folioNumerico, "Error de sellado", ex.Message, ct).ConfigureAwait(false);
            return ResultadoTimbrado.FalloSellado(ex.Message);
        }

        // Second pass on the sealed XML: seal, certificate and schema rules now apply.
        validacion = _validador.Validar(contexto with { Xml = xml });
        if (validacion.TieneErrores)
        {
            return await RechazarPorValidacionAsync(validacion, esPruebas, folioNumerico, rfc, PasadaValidacion.PostSellado, ct).ConfigureAwait(false);
        }
        var xmlSellado = XmlABytes(xml);

        ResultadoReclamo reclamo;
        try
        {
            reclamo = await _ledger.ReclamarAsync(Tipo, folioNumerico, rfc, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "{Tipo} folio {Folio}: no se pudo reclamar en el ledger", Tipo, folioNumerico);
            return ResultadoTimbrado.ErrorInterno($"No se pudo reclamar el folio en el ledger: {ex.Message}");
        }
        var presupuesto = Stopwatch.StartNew();

        switch (reclamo.Estado)
        {
            case EstadoReclamo.YaTimbrado:
                return await RecuperarHuerfanoAsync(folioNumerico, rfc, cfg, ct).ConfigureAwait(false)
                    ?? ResultadoTimbrado.YaTimbrado(reclamo.Uuid ?? string.Empty);
            case EstadoReclamo.EnProceso:
                return ResultadoTimbrado.EnProceso(MensajesLedger.EnProceso(Tipo, folioNumerico, reclamo.SegundosRestantes));
            case EstadoReclamo.Cancelado:
                return ResultadoTimbrado.RequiereRevision(MensajesLedger.Cancelado(Tipo, folioNumerico));
            case EstadoReclamo.Revision:
                return ResultadoTimbrado.RequiereRevision(MensajesLedger.Revision(Tipo, folioNumerico));
        }

        // An expired claim may have been stamped by the PAC before its owner died: ask first, with
        // the pre-timbre of that attempt (ledger, else a recent disk copy).
        if (reclamo.EraVencido && _consultaPositiva is not null)
        {
            var previoDisco = await LeerPreTimbreDiscoRecienteAsync(rfc, folioNumerico, ct).ConfigureAwait(false);
            var uuidPrevio = await ConsultarIntentoVencidoAsync(folioNumerico, rfc, cfg, esPruebas, previoDisco, ct).ConfigureAwait(false);
            if (uuidPrevio is not null)
            {
                if (await _ledger.MarcarTimbradoAsync(Tipo, folioNumerico, uuidPrevio, CancellationToken.None).ConfigureAwait(false))
                {
                    return ResultadoTimbrado.RequiereRevision(MensajesLedger.Revision(Tipo, folioNumerico));
                }
                return await RecuperarHuerfanoAsync(folioNumerico, rfc, cfg, ct).ConfigureAwait(false)
                    ?? ResultadoTimbrado.YaTimbrado(uuidPrevio);
            }
        }

        await GuardarPreTimbreAsync(xmlSellado, rfc, folioNumerico, ct).ConfigureAwait(false);

        // Past the budget the lease may be about to pass to another caller: give the claim back.
        if (presupuesto.Elapsed > PresupuestoPreEnvio)
        {
            await LiberarAsync(folioNumerico, "presupuesto previo al envío agotado", reclamo.Intento).ConfigureAwait(false);
            return ResultadoTimbrado.ErrorInterno($"Se agotó el presupuesto de {PresupuestoPreEnvio.TotalSeconds:N0} s antes de enviar al PAC; reintente.");
        }
        if (!await _ledger.MarcarEnvioAsync(Tipo, folioNumerico, reclamo.Intento, ct).ConfigureAwait(false))
        {
            return ResultadoTimbrado.EnProceso(MensajesLedger.EnProceso(Tipo, folioNumerico, null));
        }

        byte[] xmlTimbrado;
        try
        {
            xmlTimbrado = await _pac.TimbrarAsync(xmlSellado, cfg.Pac, esPruebas, ct).ConfigureAwait(false);
        }
        catch (ExcepcionPac ex)
        {
            var mensaje = LimpiarMensajePac(ex.Message);
            _log.LogWarning(ex, "{Tipo} folio {Folio}: el PAC no timbró ({Codigo})", Tipo, folioNumerico, ex.CodigoErrorPac);
            await RegistrarErrorAsync(esPruebas, folioNumerico, "Error devuelto por el PAC", mensaje, CancellationToken.None).ConfigureAwait(false);
            // A refusal, or nothing sent, means no CFDI exists: the claim is given back. A transient
            // failure after sending leaves it in flight, so the next attempt asks the PAC first.
            if (!ex.EsTransiente || !ex.SeEnvioAlgo)
            {
                await LiberarAsync(folioNumerico, mensaje, reclamo.Intento).ConfigureAwait(false);
            }
            return ResultadoTimbrado.FalloPac(ex.CodigoErrorPac ?? string.Empty, mensaje);
        }

        var uuid = ExtraerUuid(xmlTimbrado);
        if (string.IsNullOrWhiteSpace(uuid))
        {
            await _ledger.MarcarRevisionAsync(Tipo, folioNumerico, "el PAC respondió sin TimbreFiscalDigital", CancellationToken.None).ConfigureAwait(false);
            return ResultadoTimbrado.RequiereRevision(MensajesLedger.Revision(Tipo, folioNumerico));
        }

        // The ledger is marked before the save; if that fails it is retried once the row is written.
        bool ledgerAsentado;
        try
        {
            if (await _ledger.MarcarTimbradoAsync(Tipo, folioNumerico, uuid!, CancellationToken.None).ConfigureAwait(false))
            {
                _log.LogError("Folio {Folio}: CONFLICTO doble timbrado; el ledger ya tiene otro uuid distinto de {Uuid}", folioNumerico, uuid);
            }
            ledgerAsentado = true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Folio {Folio}: no se pudo asentar el ledger antes de guardar (uuid {Uuid})", folioNumerico, uuid);
            ledgerAsentado = false;
        }

        try
        {
            await _almacen.GuardarTimbradoAsync(xmlTimbrado, rfc, uuid!, fecha, CancellationToken.None).ConfigureAwait(false);
            using var presupuestoGuardado = new CancellationTokenSource(_budgetReintentoGuardado);
            await PersistenciaTimbrado.GuardarEnBdConReintentoAsync(
                _cadena, _politicaReintento, xmlTimbrado, folioNumerico, $"Timbrado/{Tipo}/{folioNumerico}",
                GuardarTimbradoEnRepoAsync, presupuestoGuardado.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{Tipo} folio {Folio}: TIMBRADO (uuid {Uuid}) pero no se pudo guardar", Tipo, folioNumerico, uuid);
            if (_enrolarPendientes)
            {
                await EnrolarPendienteAsync(rfc, folioNumerico, uuid!, fecha, ex.Message).ConfigureAwait(false);
            }
            await RegistrarTimbradoSinGuardarAsync(folioNumerico, uuid!, ex.Message).ConfigureAwait(false);
            return ResultadoTimbrado.FalloPersistencia(uuid!, xmlTimbrado, MensajesLedger.TimbradoSinGuardar(Tipo, folioNumerico, uuid!, ex.Message));
        }

        if (!ledgerAsentado)
        {
            await MarcarTimbradoTrasGuardarAsync(folioNumerico, uuid!).ConfigureAwait(false);
        }
        return ResultadoTimbrado.Exitoso(uuid!, xmlTimbrado, validacion);
    }

    private async Task<ResultadoTimbrado> RechazarPorValidacionAsync(
        ResultadoValidacion validacion, bool esPruebas, int folioNumerico, string rfc, PasadaValidacion pasada, CancellationToken ct)
    {
        if (validacion.TieneFatales)
        {
            RegistrarBloqueo(validacion, folioNumerico, rfc, pasada);
        }
        var mensaje = string.Join("; ", validacion.Fallas
            .Where(r => r.Severidad >= NivelSeveridad.Error)
            .Select(r => $"{r.CodigoRegla}: {r.Mensaje}"));
        _log.LogWarning("{Tipo} folio {Folio} rechazado por validación ({Pasada}): {Fatales}", Tipo, folioNumerico, pasada, MensajeFatales(validacion));
        await RegistrarErrorAsync(esPruebas, folioNumerico, "Error de validación", mensaje, ct).ConfigureAwait(false);
        return ResultadoTimbrado.FalloValidacion(validacion);
    }

    /// <summary>
    /// Keeps the sealed pre-timbre in the ledger row (bounded by <see cref="TimeoutPreTimbreBd"/>) and
    /// on disk; each copy is best-effort, the other one backs it up.
    /// </summary>
    private async Task GuardarPreTimbreAsync(byte[] xmlSellado, string rfc, int folioNumerico, CancellationToken ct)
    {
        try
        {
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limite.CancelAfter(TimeoutPreTimbreBd);
            await _ledger.GuardarPreTimbreAsync(Tipo, folioNumerico, xmlSellado, rfc, limite.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Folio {Folio}: no se pudo guardar el pre-timbre en el ledger; queda el del disco", folioNumerico);
        }

        try
        {
            await _almacen.GuardarPreTimbreAsync(xmlSellado, rfc, Tipo, folioNumerico, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Folio {Folio}: no se pudo guardar el pre-timbre en disco", folioNumerico);
        }
    }

    /// <summary>
    /// The disk pre-timbre of an earlier attempt, only when its Fecha is within
    /// <see cref="AntiguedadMaximaPreTimbreDisco"/>; an older copy can't be the attempt that expired.
    /// </summary>
    private async Task<byte[]?> LeerPreTimbreDiscoRecienteAsync(string rfc, int folioNumerico, CancellationToken ct)
    {
        try
        {
            var bytes = await _almacen.LeerPreTimbreAsync(rfc, Tipo, folioNumerico, ct).ConfigureAwait(false);
            if (bytes is null || bytes.Length == 0) return null;
            var doc = new XmlDocument();
            using (var ms = new MemoryStream(bytes)) doc.Load(ms);
            var fecha = DateTime.Parse(doc.DocumentElement!.GetAttribute("Fecha"), CultureInfo.InvariantCulture);
            return DateTime.Now - fecha <= AntiguedadMaximaPreTimbreDisco ? bytes : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Folio {Folio}: no se pudo leer el pre-timbre del disco", folioNumerico);
            return null;
        }
    }

    private async Task LiberarAsync(int folioNumerico, string motivo, int? intento)
    {
        try
        {
            await _ledger.LiberarAsync(Tipo, folioNumerico, motivo, intento, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Folio {Folio}: no se pudo liberar el reclamo del ledger; lo libera su vencimiento", folioNumerico);
        }
    }
}
