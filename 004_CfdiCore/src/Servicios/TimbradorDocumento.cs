/*
 * Stamps documents of type Documento by giving TimbradorBase<DocumentoDto> the repository, XML
 * builder and validation context for that type, and passes every other dependency straight to the
 * base. Loading the DTO, reading the live UUID and saving the stamped XML all go through
 * IRepositorioDocumento, keyed by folio. The distinctive step is CrearContextoAsync: a document
 * with TipoDeComprobante "E" and related CFDI has each related UUID looked up among invoices and,
 * when TipoRelacion is "03", among transfers, so the context carries those origin records. A
 * lookup that finds nothing or throws is logged and skipped, so it never stops context creation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Almacen;
using Cfdi.Core.Builders;
using Cfdi.Core.CadenaOriginal;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Pac;
using Cfdi.Core.Recovery;
using Cfdi.Core.Sellado;
using Cfdi.Core.Timbrado;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Servicios;

public sealed class TimbradorDocumento
    : TimbradorBase<DocumentoDto>
{
    /// <summary>
    /// Source of the DTO and destination of the stamped XML for this comprobante type.
    /// </summary>
    private readonly IRepositorioDocumento _repo;
    private readonly IConstructorXmlDocumento _builder;
    /// <summary>
    /// Used only to resolve the origin invoices of related UUIDs in CrearContextoAsync.
    /// </summary>
    private readonly IRepositorioFactura _repoFactura;
    /// <summary>
    /// Used only when the document's TipoRelacion is "03", to resolve origin transfers by UUID.
    /// </summary>
    private readonly IRepositorioTraslado _repoTraslado;
    /// <summary>
    /// Kept apart from the base logger, which is typed to TimbradorBase&lt;DocumentoDto&gt;, so the
    /// origin-lookup warnings are logged under this class.
    /// </summary>
    private readonly ILogger<TimbradorDocumento> _logEspecifico;

    /// <summary>
    /// The optional collaborators default to null and are forwarded unchanged to the base. Only the
    /// two repositories for origin lookups and the specific logger stay in this class.
    /// </summary>
    public TimbradorDocumento(
        IRepositorioDocumento repo,
        IConstructorXmlDocumento builder,
        IRepositorioFactura repoFactura,
        IRepositorioTraslado repoTraslado,
        IProveedorConfiguracionEmpresa configs,
        IValidadorCfdi validador,
        ISellador sellador,
        IPac pac,
        IAlmacenCfdi almacen,
        IProveedorCadenaOriginal cadena,
        IPoliticaReintentoBd politicaReintento,
        IRegistroPendientesRecovery registroPendientes,
        ILogger<TimbradorBase<DocumentoDto>> log,
        ILogger<TimbradorDocumento> logEspecifico,
        IRegistroBloqueoFatal? registroBloqueo = null,
        IResolutorAmbientePac? resolutorAmbiente = null,
        IRegistroErrorTimbrado? registroError = null,
        IOptions<OpcionesRecoveryTimbrado>? opcionesRecovery = null,
        IResolutorEmisor? resolutorEmisor = null,
        ILedgerTimbrado? ledger = null,
        // Circuito cerrado vigente/cancelado.
        IVerificadorCfdiFiscal? verificador = null,
        IConsultaPositivaPac? consultaPositiva = null,
        IServicioBackfillLedger? backfill = null)
        : base(configs, validador, sellador, pac, almacen, cadena,
            politicaReintento, registroPendientes, log, registroBloqueo,
            resolutorAmbiente, registroError, opcionesRecovery, resolutorEmisor, ledger,
            verificador, consultaPositiva, backfill)
    {
        _repo = repo;
        _builder = builder;
        _repoFactura = repoFactura;
        _repoTraslado = repoTraslado;
        _logEspecifico = logEspecifico;
    }

    protected override TipoComprobante Tipo => TipoComprobante.Documento;

    protected override Task<DocumentoDto> ObtenerDtoAsync(int folio, CancellationToken ct)
        => _repo.ObtenerAsync(folio, ct);

    protected override (string Emisor, int Folio, DateTime Fecha) ExtraerEncabezado(DocumentoDto dto)
        => (dto.Emisor.Rfc, dto.Folio, dto.Fecha);

    /// <summary>
    /// Builds the validation context. It returns the plain context when there are no relations or
    /// the type is not "E". Otherwise it attaches whatever origin invoices and transfers could be
    /// found.
    /// </summary>
    protected override async Task<ContextoCfdi> CrearContextoAsync(
        DocumentoDto dto, CancellationToken ct)
    {
        var relacionados = dto.CfdiRelacionados;

        // With a null or empty relation list, no repository is queried at all.
        if (relacionados is null || relacionados.Count == 0)
            return ContextoCfdi.ParaDocumento(dto);

        // The comparison is ordinal and case-sensitive, so only exactly "E" triggers the origin
        // lookups. Any other type keeps its relations but gets no origin records.
        if (!string.Equals(dto.TipoDeComprobante, "E", StringComparison.Ordinal))
        {
            return ContextoCfdi.ParaDocumento(dto);
        }

        // Capacity equals the relation count, but the list can end up shorter. With 3 relations,
        // where one is not found and one throws, it holds 1 invoice.
        var facturasOrigen = new List<FacturaDto>(dto.CfdiRelacionados!.Count);
        foreach (var rel in dto.CfdiRelacionados!)
        {
            // Each UUID has its own try, so a failure on one does not stop the rest. Any exception
            // is caught and logged, including an OperationCanceledException raised from ct.
            try
            {
                var origen = await _repoFactura.BuscarPorUuidAsync(rel.Uuid, ct);
                if (origen is not null)
                {
                    facturasOrigen.Add(origen);
                }
                else
                {
                    _logEspecifico.LogWarning(
                        "NC folio {Folio}: UUID origen {Uuid} no se encontro en IRepositorioFactura. "
                        + "Las reglas REL-003/REL-004 lo marcaran como falla si TipoRelacion lo exige.",
                        dto.Folio, rel.Uuid);
                }
            }
            catch (Exception ex)
            {
                _logEspecifico.LogWarning(ex,
                    "NC folio {Folio}: falla buscando UUID origen {Uuid}. Se omite.",
                    dto.Folio, rel.Uuid);
            }
        }

        // Stays empty unless the document-level TipoRelacion is "03", and is passed empty in that
        // case.
        var trasladosOrigen = new List<TrasladoDto>();

        // This checks dto.TipoRelacion for the whole document, not the type on each related entry.
        if (string.Equals(dto.TipoRelacion, "03", StringComparison.Ordinal))
        {
            foreach (var rel in dto.CfdiRelacionados!)
            {
                try
                {
                    // The same UUIDs are searched a second time, so one UUID can appear in both
                    // the invoice and the transfer list. A null result is skipped without a log
                    // line.
                    var origenT = await _repoTraslado.BuscarPorUuidAsync(rel.Uuid, ct);
                    if (origenT is not null)
                        trasladosOrigen.Add(origenT);
                }
                catch (Exception ex)
                {
                    _logEspecifico.LogWarning(ex,
                        "NC folio {Folio}: falla buscando UUID origen Traslado {Uuid}. Se omite.",
                        dto.Folio, rel.Uuid);
                }
            }
        }

        // This overload is always used once the type is "E" with relations, even if both lists
        // came back empty.
        return ContextoCfdi.ParaDocumento(dto, facturasOrigen, trasladosOrigen);
    }

    protected override XmlDocument ConstruirXml(DocumentoDto dto) => _builder.Construir(dto);

    protected override Task GuardarTimbradoEnRepoAsync(byte[] xmlTimbrado, int folio, string cadenaOriginal, CancellationToken ct)
        => _repo.GuardarTimbradoAsync(xmlTimbrado, folio, cadenaOriginal, ct);

    // UUID del timbre vivo desde *_Master->CFDI (cancelado=0), sin importar la
    // revision ni los logs.
    protected override Task<string?> ObtenerUuidFiscalAsync(int folio, CancellationToken ct)
        => _repo.ObtenerUuidPorFolioAsync(folio, ct);
}
