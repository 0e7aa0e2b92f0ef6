/*
 * Stamps payment comprobantes through TimbradorBase<PagoDto>. It supplies only the pieces specific
 * to this type. The DTO is loaded, the stamped XML and cadena original are saved and the live UUID
 * is read through IRepositorioPago, keyed by folio. The XML comes from IConstructorXmlPago, and
 * the validation context is built from the DTO alone with no further lookups. Every other
 * dependency, optional ones included, is passed unchanged to the base.
 */
using System;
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

public sealed class TimbradorPago
    : TimbradorBase<PagoDto>
{
    private readonly IRepositorioPago _repo;
    private readonly IConstructorXmlPago _builder;

    /// <summary>
    /// The optional collaborators default to null and go to the base as they are. Only the
    /// repository and builder are kept here.
    /// </summary>
    public TimbradorPago(
        IRepositorioPago repo,
        IConstructorXmlPago builder,
        IProveedorConfiguracionEmpresa configs,
        IValidadorCfdi validador,
        ISellador sellador,
        IPac pac,
        IAlmacenCfdi almacen,
        IProveedorCadenaOriginal cadena,
        IPoliticaReintentoBd politicaReintento,
        IRegistroPendientesRecovery registroPendientes,
        ILogger<TimbradorBase<PagoDto>> log,
        IRegistroBloqueoFatal? registroBloqueo = null,
        IResolutorAmbientePac? resolutorAmbiente = null,
        IRegistroErrorTimbrado? registroError = null,
        IOptions<OpcionesRecoveryTimbrado>? opcionesRecovery = null,
        IResolutorEmisor? resolutorEmisor = null,
        ILedgerTimbrado? ledger = null,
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
    }

    /// <summary>
    /// Identifies this stamper as the Pago type.
    /// </summary>
    protected override TipoComprobante Tipo => TipoComprobante.Pago;

    protected override Task<PagoDto> ObtenerDtoAsync(int folio, CancellationToken ct)
        => _repo.ObtenerAsync(folio, ct);

    /// <summary>
    /// Header tuple of emitter RFC, folio and date, read directly from the loaded DTO.
    /// </summary>
    protected override (string Emisor, int Folio, DateTime Fecha) ExtraerEncabezado(PagoDto dto)
        => (dto.Emisor.Rfc, dto.Folio, dto.Fecha);

    /// <summary>
    /// No lookups are needed, so the context is returned as an already completed task.
    /// </summary>
    protected override Task<ContextoCfdi> CrearContextoAsync(PagoDto dto, CancellationToken ct)
        => Task.FromResult(ContextoCfdi.ParaPago(dto));

    protected override XmlDocument ConstruirXml(PagoDto dto) => _builder.Construir(dto);

    /// <summary>
    /// Stores the stamped XML bytes together with the cadena original for the folio.
    /// </summary>
    protected override Task GuardarTimbradoEnRepoAsync(byte[] xmlTimbrado, int folio, string cadenaOriginal, CancellationToken ct)
        => _repo.GuardarTimbradoAsync(xmlTimbrado, folio, cadenaOriginal, ct);

    // UUID del timbre vivo desde *_Master->CFDI (cancelado=0), sin importar la
    // revision ni los logs.
    protected override Task<string?> ObtenerUuidFiscalAsync(int folio, CancellationToken ct)
        => _repo.ObtenerUuidPorFolioAsync(folio, ct);
}
