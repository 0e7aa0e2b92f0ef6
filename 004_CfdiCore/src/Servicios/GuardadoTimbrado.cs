/*
 * Persists a freshly stamped CFDI for one of four document types. It first rejects a blank or
 * malformed UUID and an empty XML. It then hands the work to
 * PersistenciaTimbrado.GuardarIdempotenteAsync, passing callbacks that check whether the UUID
 * exists, read the folio's current UUID, and perform the write. The write reads the issuer RFC and
 * the Fecha from the XML, stores the file in the CFDI archive, then updates the type-specific
 * repository. The helper's outcome and its exceptions are mapped onto the ResultadoGuardado
 * states, except cancellation, which propagates.
 */
using System.Globalization;
using System.Xml;
using Cfdi.Core.Almacen;
using Cfdi.Core.CadenaOriginal;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Recovery;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Servicios;

public sealed class GuardadoTimbrado : IGuardadoTimbrado
{
    /// <summary>
    /// The XPath lookups in ExtraerEncabezado are bound to this namespace, so a document whose root
    /// uses another namespace fails with "sin nodo cfdi:Comprobante".
    /// </summary>
    private const string NsCfdi = "http://www.sat.gob.mx/cfd/4";

    private readonly IRepositorioFactura _factura;
    private readonly IRepositorioPago _pago;
    private readonly IRepositorioTraslado _traslado;
    private readonly IRepositorioDocumento _documento;
    private readonly IAlmacenCfdi _almacen;
    private readonly IProveedorCadenaOriginal _cadena;
    private readonly IPoliticaReintentoBd _politica;
    private readonly ILogger<GuardadoTimbrado> _log;

    public GuardadoTimbrado(
        IRepositorioFactura factura,
        IRepositorioPago pago,
        IRepositorioTraslado traslado,
        IRepositorioDocumento documento,
        IAlmacenCfdi almacen,
        IProveedorCadenaOriginal cadena,
        IPoliticaReintentoBd politica,
        ILogger<GuardadoTimbrado> log)
    {
        ArgumentNullException.ThrowIfNull(factura);
        ArgumentNullException.ThrowIfNull(pago);
        ArgumentNullException.ThrowIfNull(traslado);
        ArgumentNullException.ThrowIfNull(documento);
        ArgumentNullException.ThrowIfNull(almacen);
        ArgumentNullException.ThrowIfNull(cadena);
        ArgumentNullException.ThrowIfNull(politica);
        ArgumentNullException.ThrowIfNull(log);

        _factura = factura;
        _pago = pago;
        _traslado = traslado;
        _documento = documento;
        _almacen = almacen;
        _cadena = cadena;
        _politica = politica;
        _log = log;
    }

    public async Task<ResultadoGuardado> GuardarAsync(
        TipoComprobante tipo,
        int folio,
        string uuid,
        byte[] xmlTimbrado,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(uuid))
        {
            return new ResultadoGuardado(EstadoGuardado.FalloPersistencia, "UUID vacío.");
        }

        // The "D" format accepts only the 36-character hyphenated form, 8-4-4-4-12 hex digits.
        // Braced or 32-digit forms are rejected here before any repository is touched.
        if (!Guid.TryParseExact(uuid, "D", out _))
        {
            return new ResultadoGuardado(EstadoGuardado.FalloPersistencia, "UUID con formato inválido.");
        }

        if (xmlTimbrado is null || xmlTimbrado.Length == 0)
        {
            return new ResultadoGuardado(EstadoGuardado.FalloPersistencia, "XML timbrado vacío.");
        }

        try
        {
            // Primero el XML en disco y luego la BD; si el UUID ya estaba, no se reescribe nada.
            bool yaEstaba = await PersistenciaTimbrado.GuardarIdempotenteAsync(
                existeUuid: () => ExisteUuidAsync(tipo, uuid, ct),
                uuidActualDelFolio: () => ObtenerUuidActualAsync(tipo, folio, ct),
                uuidEntrante: uuid,
                cadena: _cadena,
                politica: _politica,
                xmlTimbrado: xmlTimbrado,
                folio: folio,
                contexto: $"Guardado/{tipo}/{folio}",
                guardarEnRepo: async (datos, folioCad, cadenaCad, ctEscritor) =>
                {
                    // The archive write uses the bytes and token handed in by the helper, and the
                    // outer uuid. If the header parse throws and that exception leaves the helper,
                    // the general catch below reports it as FalloPersistencia.
                    var (emisorRfc, fecha) = ExtraerEncabezado(datos);
                    await _almacen.GuardarTimbradoAsync(datos, emisorRfc, uuid, fecha, ctEscritor).ConfigureAwait(false);
                    // The repository write comes after the archive write, so a failure here leaves
                    // the file already archived.
                    await GuardarSegunTipo(tipo, datos, folioCad, cadenaCad, ctEscritor).ConfigureAwait(false);
                },
                ct: ct).ConfigureAwait(false);

            if (yaEstaba)
            {
                _log.LogInformation("Guardado idempotente: {Tipo} folio {Folio} uuid {Uuid} ya estaba en BD", tipo, folio, uuid);

                return new ResultadoGuardado(EstadoGuardado.YaEstaba, null);
            }

            _log.LogInformation("Guardado {Tipo} folio {Folio} uuid {Uuid} OK", tipo, folio, uuid);

            return new ResultadoGuardado(EstadoGuardado.Guardado, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation must be rethrown before the general catch, which would otherwise report
            // it as FalloPersistencia.
            throw;
        }
        catch (ConflictoPersistenciaException ex)
        {
            // Only the message is logged and returned; a conflict is an expected outcome, not a
            // fault with a stack trace.
            _log.LogError("Conflicto guardado {Tipo} folio {Folio} uuid {Uuid}: {Mensaje}", tipo, folio, uuid, ex.Message);

            return new ResultadoGuardado(EstadoGuardado.Conflicto, ex.Message);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Falla guardando {Tipo} folio {Folio} uuid {Uuid}", tipo, folio, uuid);

            return new ResultadoGuardado(EstadoGuardado.FalloPersistencia, ex.Message);
        }
    }

    /// <summary>
    /// This dispatch, and the two below, throw ArgumentOutOfRangeException synchronously when
    /// invoked for an unsupported type. Invoked from the callbacks, that lands in the general
    /// catch.
    /// </summary>
    private Task<bool> ExisteUuidAsync(TipoComprobante tipo, string uuid, CancellationToken ct) => tipo switch
    {
        TipoComprobante.Factura => _factura.ExisteUuidAsync(uuid, ct),
        TipoComprobante.Pago => _pago.ExisteUuidAsync(uuid, ct),
        TipoComprobante.Traslado => _traslado.ExisteUuidAsync(uuid, ct),
        TipoComprobante.Documento => _documento.ExisteUuidAsync(uuid, ct),
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo de comprobante no soportado."),
    };

    private Task<string> ObtenerUuidActualAsync(TipoComprobante tipo, int folio, CancellationToken ct) => tipo switch
    {
        TipoComprobante.Factura => _factura.ObtenerUuidPorFolioAsync(folio, ct),
        TipoComprobante.Pago => _pago.ObtenerUuidPorFolioAsync(folio, ct),
        TipoComprobante.Traslado => _traslado.ObtenerUuidPorFolioAsync(folio, ct),
        TipoComprobante.Documento => _documento.ObtenerUuidPorFolioAsync(folio, ct),
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo de comprobante no soportado."),
    };

    private Task GuardarSegunTipo(TipoComprobante tipo, byte[] xml, int folio, string cadena, CancellationToken ct) => tipo switch
    {
        TipoComprobante.Factura => _factura.GuardarTimbradoAsync(xml, folio, cadena, ct),
        TipoComprobante.Pago => _pago.GuardarTimbradoAsync(xml, folio, cadena, ct),
        TipoComprobante.Traslado => _traslado.GuardarTimbradoAsync(xml, folio, cadena, ct),
        TipoComprobante.Documento => _documento.GuardarTimbradoAsync(xml, folio, cadena, ct),
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo de comprobante no soportado."),
    };

    private static (string EmisorRfc, DateTime Fecha) ExtraerEncabezado(byte[] xmlTimbrado)
    {
        var doc = new XmlDocument { PreserveWhitespace = false };

        using (var ms = new MemoryStream(xmlTimbrado))
        {
            doc.Load(ms);
        }

        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("cfdi", NsCfdi);

        // The path is absolute, so cfdi:Comprobante must be the document element, and cfdi:Emisor
        // a direct child of it.
        var comprobante = doc.SelectSingleNode("/cfdi:Comprobante", ns) as XmlElement
            ?? throw new InvalidOperationException("XML timbrado sin nodo cfdi:Comprobante.");

        var emisor = doc.SelectSingleNode("/cfdi:Comprobante/cfdi:Emisor", ns) as XmlElement
            ?? throw new InvalidOperationException("XML timbrado sin nodo cfdi:Emisor.");

        string rfc = emisor.GetAttribute("Rfc");

        if (string.IsNullOrWhiteSpace(rfc))
        {
            throw new InvalidOperationException("XML timbrado: cfdi:Emisor sin atributo Rfc.");
        }

        string fechaTexto = comprobante.GetAttribute("Fecha");

        // With DateTimeStyles.None, a Fecha without an offset parses with Kind Unspecified and is
        // not converted; an unparseable or missing attribute throws.
        if (!DateTime.TryParse(fechaTexto, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha))
        {
            throw new InvalidOperationException($"XML timbrado: Fecha inválida '{fechaTexto}'.");
        }

        return (rfc, fecha);
    }
}
