using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Almacen;
using Cfdi.Core.CadenaOriginal;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Recovery;
using Cfdi.Core.Resultados;
using Cfdi.Core.Sellado;
using Cfdi.Core.Timbrado;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Servicios;

public abstract partial class TimbradorBase<TDto> : ITimbrador where TDto : class
{
    internal TimeSpan TimeoutPreTimbreBd { get; set; } = TimeSpan.FromSeconds(15);

    internal TimeSpan PresupuestoPreEnvio { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// This is a fixed 24-hour limit shared by every instance and every document type.
    /// </summary>
    internal static readonly TimeSpan AntiguedadMaximaPreTimbreDisco = TimeSpan.FromHours(24);

    private readonly IProveedorConfiguracionEmpresa _configs;
    private readonly IValidadorCfdi _validador;
    private readonly ISellador _sellador;
    private readonly IPac _pac;
    private readonly IAlmacenCfdi _almacen;
    private readonly IProveedorCadenaOriginal _cadena;
    private readonly IPoliticaReintentoBd _politicaReintento;
    private readonly IRegistroPendientesRecovery _registroPendientes;
    private readonly ILogger<TimbradorBase<TDto>> _log;
    private readonly IRegistroBloqueoFatal _registroBloqueo;
    private readonly IResolutorAmbientePac _resolutorAmbiente;
    private readonly IRegistroErrorTimbrado _registroError;
    private readonly IResolutorEmisor _resolutorEmisor;
    private readonly ILedgerTimbrado _ledger;
    private readonly IVerificadorCfdiFiscal? _verificador;
    private readonly IConsultaPositivaPac _consultaPositiva;
    private readonly IServicioBackfillLedger _backfill;
    private readonly bool _enrolarPendientes;
    private readonly TimeSpan _budgetReintentoGuardado;

    /// <summary>
    /// This is the classification text under which stamped-but-unsaved folios are recorded in
    /// Errores_Timbrado.
    /// </summary>
    private const string ClasificacionTimbradoSinGuardar = "Timbrado sin Guardar";

    /// <summary>
    /// Los CFDI no se timbran en el sitio en donde se crean: el formato y valores fiscales los decide
    /// quien los timbra leyendo la configuracion SATSetUp. Por eso la empresa se resuelve del lado del
    /// timbrador y un llamador no puede elegir otra con un overload.
    /// </summary>
    
    public Task<ResultadoTimbrado> TimbrarAsync(
        int folio,
        AmbientePacSolicitado ambiente = AmbientePacSolicitado.Auto,
        RelacionSolicitada? relacion = null,
        CancellationToken ct = default)
        => TimbrarInternoAsync(folio, ambiente, relacion, ct);

    protected abstract TipoComprobante Tipo { get; }

    protected abstract Task<TDto> ObtenerDtoAsync(int folio, CancellationToken ct);
    protected abstract (string Emisor, int Folio, DateTime Fecha) ExtraerEncabezado(TDto dto);
    protected abstract Task<ContextoCfdi> CrearContextoAsync(TDto dto, CancellationToken ct);
    protected abstract XmlDocument ConstruirXml(TDto dto);
    protected abstract Task GuardarTimbradoEnRepoAsync(
        byte[] xmlTimbrado, int folio, string cadenaOriginal, CancellationToken ct);
    protected abstract Task<string?> ObtenerUuidFiscalAsync(int folio, CancellationToken ct);
    protected virtual Task<TDto> AplicarRelacionAsync(TDto dto, RelacionSolicitada relacion, CancellationToken ct)
        => Task.FromResult(dto);

    protected TimbradorBase(
        IProveedorConfiguracionEmpresa configs,
        IValidadorCfdi validador,
        ISellador sellador,
        IPac pac,
        IAlmacenCfdi almacen,
        IProveedorCadenaOriginal cadena,
        IPoliticaReintentoBd politicaReintento,
        IRegistroPendientesRecovery registroPendientes,
        ILogger<TimbradorBase<TDto>> log,
        IRegistroBloqueoFatal? registroBloqueo = null,
        IResolutorAmbientePac? resolutorAmbiente = null,
        IRegistroErrorTimbrado? registroError = null,
        IOptions<OpcionesRecoveryTimbrado>? opcionesRecovery = null,
        IResolutorEmisor? resolutorEmisor = null,
        ILedgerTimbrado? ledger = null,
        IVerificadorCfdiFiscal? verificador = null,
        IConsultaPositivaPac? consultaPositiva = null,
        IServicioBackfillLedger? backfill = null)
    {
        _configs = configs;
        _validador = validador;
        _sellador = sellador;
        _pac = pac;
        _almacen = almacen;
        _cadena = cadena;
        _politicaReintento = politicaReintento;
        _registroPendientes = registroPendientes;
        _log = log;
        // Null-object defaults let the stamping code call these collaborators without null checks.
        _registroBloqueo = registroBloqueo ?? RegistroBloqueoFatalNulo.Instancia;
        // If no resolver is injected, the environment always resolves to sandbox.
        _resolutorAmbiente = resolutorAmbiente ?? ResolutorAmbientePac.SiempreSandbox;
        _registroError = registroError ?? RegistroErrorTimbradoNulo.Instancia;
        _resolutorEmisor = resolutorEmisor;
        _ledger = ledger ?? LedgerTimbradoNulo.Instancia;
        _verificador = verificador;
        _consultaPositiva = consultaPositiva;
        _backfill = backfill;
        // Without configured options, the defaults of OpcionesRecoveryTimbrado decide both
        // enrolment and the retry budget.
        var opcionesRecuperacion = opcionesRecovery?.Value ?? new OpcionesRecoveryTimbrado();
        _enrolarPendientes = opcionesRecuperacion.EnrolarPendientesEnDisco;
        // The budget is configured in seconds; for example, 30 becomes a 30-second TimeSpan.
        _budgetReintentoGuardado = TimeSpan.FromSeconds(opcionesRecuperacion.BudgetReintentoGuardadoSegundos);
    }

    // La empresa se resuelve del lado del timbrador porque un mismo RFC (p. ej. el de la matriz) puede
    // tener varias filas en SATSetUp con distinta Ubicacion y esas filas dictan lo que se le envia al PAC
    // al timbrar la nota (serie, encabezado, regimen) o se le ordena cancelar. El "qué empresa" lo
    // responde quien conoce el documento, a quien se le pasa de forma opcional: venta(s) emite en
    // varias sucursales, el recibo y las notas no. Si quien sabe no responde (folio inexistente,
    // Ubicacion sin empresa) se emite con la clave por defecto del RFC como siempre.
    private async Task<ConfiguracionEmpresa> ResolverConfiguracionAsync(string rfc, int folio, CancellationToken ct)
    {
        if (_resolutorEmisor is not null)
        {
            var clave = await _resolutorEmisor.ResolverClaveAsync(Tipo, folio, ct);
            // Only a positive integer key selects a company by comercial number. Null,
            // non-numeric, zero or negative keys fall back to the RFC's default configuration.
            if (int.TryParse(clave, NumberStyles.Integer, CultureInfo.InvariantCulture, out var comercial) && comercial > 0)
            {
                return await _configs.ObtenerPorComercialAsync(comercial, ct);
            }
        }

        return await _configs.ObtenerAsync(rfc, ct);
    }

    // Ruta fiscal real de un intento vencido: el RETÉN en BD (fiscalmente válido a diferencia del disco)
    // con los bytes de disco como respaldo para retenes viejos sin bytes; con ellos se le pregunta al PAC
    // por el uuid previo. Sin bytes en ninguna parte no hay nada que consultar (null).
    private async Task<string?> ConsultarIntentoVencidoAsync(
        int folioNumerico,
        string rfc,
        ConfiguracionEmpresa cfg,
        bool esPruebas,
        byte[]? preTimbreDiscoPrevio,
        CancellationToken ct)
    {
        byte[]? bytesPrevios = null;
        try
        {
            var reten = await _ledger.LeerPreTimbreAsync(Tipo, folioNumerico, ct).ConfigureAwait(false);
            bytesPrevios = reten?.Xml;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Folio {Folio}: no se pudo leer el retén del intento vencido; se intenta con el disco", folioNumerico);
        }

        // An empty retén counts as absent, the same as a missing one. Either way the disk bytes
        // from the earlier attempt are used.
        if (bytesPrevios is null || bytesPrevios.Length == 0)
        {
            bytesPrevios = preTimbreDiscoPrevio;
        }

        // With no bytes from either source the PAC cannot be asked, so null tells the caller to
        // stamp again.
        if (bytesPrevios is null || bytesPrevios.Length == 0)
        {
            _log.LogInformation("Folio {Folio} (RFC {Rfc}): claim vencido sin bytes del intento anterior; se timbra sin consultar", folioNumerico, rfc);
            return null;
        }

        try
        {
            var uuid = await _consultaPositiva
                .ConsultarUuidAsync(Tipo, folioNumerico, cfg, esPruebas, bytesPrevios, ct)
                .ConfigureAwait(false);
            // A blank answer from the PAC is treated as "no earlier uuid", the same as null.
            return string.IsNullOrWhiteSpace(uuid) ? null : uuid;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Folio {Folio}: falló la consulta positiva al PAC del claim vencido; se timbra", folioNumerico);
            return null;
        }
    }

    // Folio que el ledger tiene como timbrado (uuid huérfano) pero sin fila fiscal: el XML se recupera
    // del PAC y se guarda en el ERP en vez de re-timbrar. Si no se puede, se registra el error y se
    // devuelve el uuid como falla de persistencia.
    private async Task<ResultadoTimbrado?> RecuperarHuerfanoAsync(
        int folioNumerico, string rfc, ConfiguracionEmpresa cfg, CancellationToken ct)
    {
        string? uuid;
        try
        {
            uuid = await _ledger.LeerHuerfanoAsync(Tipo, folioNumerico, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Folio {Folio}: no se pudo preguntar al ledger por un timbrado sin fila fiscal; se sigue", folioNumerico);
            return null;
        }
        // Only a non-blank uuid marks the folio as stamped without a fiscal row.
        if (string.IsNullOrWhiteSpace(uuid))
        {
            return null;
        }

        _log.LogWarning("Folio {Folio} ya está TIMBRADO (uuid {Uuid}) y no tiene fila fiscal; se recupera el XML del PAC en vez de re-timbrar", folioNumerico, uuid);
        string detalle;
        // Without a backfill service the orphan is still reported, and the folio is never stamped
        // again.
        if (_backfill is null)
        {
            detalle = "esta instalación no tiene cableada la recuperación del PAC";
        }
        else
        {
            try
            {
                // CancellationToken.None is used because the folio is already stamped at the PAC.
                // Once recovery starts, a caller's cancellation must not leave it half done.
                var guardado = await _backfill
                    .RecuperarFolioAsync(Tipo, folioNumerico, uuid, rfc, CancellationToken.None, cfg)
                    .ConfigureAwait(false);
                if (guardado)
                {
                    _log.LogInformation("Folio {Folio}: XML del uuid {Uuid} recuperado del PAC y guardado en el ERP", folioNumerico, uuid);
                    return ResultadoTimbrado.Recuperado(uuid);
                }

                detalle = "se bajó del PAC pero no se pudo guardar en la BD (vea el log de la estación)";
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Folio {Folio}: no se pudo recuperar del PAC el CFDI {Uuid}", folioNumerico, uuid);
                detalle = "no se pudo recuperar del PAC: " + ex.Message;
            }
        }

        // Al operador el detalle le va por la estación.
        await RegistrarTimbradoSinGuardarAsync(folioNumerico, uuid, detalle).ConfigureAwait(false);
        // There are no stamped bytes to hand back here; the uuid and the detail are what the
        // operator needs to look up the CFDI.
        return ResultadoTimbrado.FalloPersistencia(uuid, System.Array.Empty<byte>(), detalle);
    }

    // Cierra el intervalo de duda del guardado: el PAC confirmó el uuid y la fila fiscal ya está
    // escrita, pero el ledger dice EN_PROCESO. Se reconcilia al instante; si falla (de nuevo BD), lo
    // sana el comando recovery reconciliar. Un conflicto de doble timbrado se reporta, no se finge.
    private async Task MarcarTimbradoTrasGuardarAsync(int folioNumerico, string uuid)
    {
        try
        {
            // A true result means the ledger already holds a different uuid for this folio. It is
            // only logged, never overwritten.
            if (await _ledger.MarcarTimbradoAsync(Tipo, folioNumerico, uuid, CancellationToken.None).ConfigureAwait(false))
            {
                _log.LogError("Folio {Folio}: CONFLICTO doble timbrado al asentar el ledger tras guardar (uuid {Uuid} distinto del ya registrado); revisar manualmente", folioNumerico, uuid);
                return;
            }

            _log.LogInformation("Folio {Folio}: ledger asentado como TIMBRADO (uuid {Uuid}) en el segundo intento, tras guardar la fila fiscal", folioNumerico, uuid);
        }
        catch (Exception ex)
        {
            // This method runs after the fiscal row is saved, so a ledger failure must not surface
            // as a stamping failure. The ledger is left EN_PROCESO for later reconciliation.
            _log.LogError(ex, "Folio {Folio}: el ledger sigue EN_PROCESO aunque el CFDI {Uuid} ya está guardado en el ERP; lo sana `cfdi recovery reconciliar`", folioNumerico, uuid);
        }
    }

    /// <summary>
    /// esPruebas is passed as false, so a stamped-but-unsaved CFDI is recorded in every
    /// environment, and it does not depend on any caller token.
    /// </summary>
    private Task RegistrarTimbradoSinGuardarAsync(int folioNumerico, string uuid, string detalle) =>
        RegistrarErrorAsync(
            false,
            folioNumerico,
            ClasificacionTimbradoSinGuardar,
            MensajesLedger.TimbradoSinGuardar(Tipo, folioNumerico, uuid, detalle),
            CancellationToken.None);

    // Registro best-effort en Errores_Timbrado; en pruebas no se registra. Nunca lanza: registrar
    // errores no debe convertirse en errores del timbrado.
    private async Task RegistrarErrorAsync(
        bool esPruebas,
        int folio,
        string clasificacion,
        string mensaje,
        CancellationToken ct)
    {
        // Test-environment errors are never written to Errores_Timbrado.
        if (esPruebas)
        {
            return;
        }

        try
        {
            await _registroError.RegistrarAsync(
                new ErrorTimbradoDto(folio, TipoProcesoErrores.Texto(Tipo), clasificacion, mensaje),
                ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "No se pudo registrar el error de timbrado folio {Folio} en Errores_Timbrado", folio);
        }
    }

    private async Task EnrolarPendienteAsync(
        string rfc, int folioNumerico, string uuid, DateTime fecha, string motivo)
    {
        try
        {
            var ruta = _almacen.ResolverRutaTimbrado(rfc, uuid, fecha);
            // The pending entry is written with a UTC timestamp and without the caller's token, so
            // cancellation cannot drop the recovery record.
            await _registroPendientes.RegistrarAsync(
                new PendienteRecuperacionDto(rfc, Tipo, folioNumerico, uuid, ruta, motivo, DateTime.UtcNow),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogCritical(ex,
                "FALLA AL REGISTRAR pendiente uuid {Uuid}. BD desincronizada y JSON no persistido. " +
                "ResultadoTimbrado.XmlTimbrado contiene los bytes para recovery manual.", uuid);
        }
    }

    /// <summary>
    /// Only Fatal failures are joined, for example "R1: msg1; R2: msg2". With none, the result is
    /// an empty string.
    /// </summary>
    private static string MensajeFatales(ResultadoValidacion validacion) =>
        string.Join("; ", validacion.Fallas
            .Where(r => r.Severidad == NivelSeveridad.Fatal)
            .Select(r => $"{r.CodigoRegla}: {r.Mensaje}"));

    // Quita el prefijo del tipo de excepción del PAC sin romper el código de error SAT ni el mensaje útil.
    private static string LimpiarMensajePac(string mensaje) =>
        mensaje.Replace(
            "System.ServiceModel.FaultException`1[CFDI40.EdiCom.CFDiException]: com.edicom.ediwinws.service.cfdi.CFDiException:",
            "-");

    private void RegistrarBloqueo(ResultadoValidacion validacion, int folioNumerico, string rfc, PasadaValidacion pasada)
    {
        // The codes keep the same order and filter as MensajeFatales, so the block record and the
        // message list the same rules.
        var codigos = validacion.Fallas
            .Where(r => r.Severidad == NivelSeveridad.Fatal)
            .Select(r => r.CodigoRegla)
            .ToList();
        _registroBloqueo.Registrar(new BloqueoFatalDto(Tipo, folioNumerico, rfc, codigos, pasada));
    }

    private static byte[] XmlABytes(XmlDocument xml)
    {
        using var stream = new MemoryStream();
        // UTF-8 without a BOM, with the XML declaration kept and no indentation, so the bytes
        // contain only what the document itself holds.
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            OmitXmlDeclaration = false,
            Indent = false,
        };
        // The writer is disposed before ToArray so its buffered output is flushed into the stream.
        using (var writer = XmlWriter.Create(stream, settings))
        {
            xml.Save(writer);
        }
        return stream.ToArray();
    }

    private static string? ExtraerUuid(byte[] xmlTimbrado)
    {
        try
        {
            using var stream = new MemoryStream(xmlTimbrado);
            var doc = new XmlDocument();
            doc.Load(stream);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("tfd", "http://www.sat.gob.mx/TimbreFiscalDigital");
            // The timbre is searched anywhere in the document, and the first match is used.
            var timbre = doc.SelectSingleNode("//tfd:TimbreFiscalDigital", ns) as XmlElement;
            return timbre?.GetAttribute("UUID");
        }
        catch
        {
            return null;
        }
    }
}
