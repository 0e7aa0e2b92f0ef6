/*
 * Stamps invoices through TimbradorBase<FacturaDto>. It loads the DTO, saves the stamped XML and
 * reads UUIDs through IRepositorioFactura, and builds the XML with IConstructorXmlFactura. Its
 * validation context needs no extra lookups. It is the only stamper here that overrides
 * AplicarRelacionAsync. That method resolves the UUID of a related folio and returns a copy of the
 * invoice whose CfdiRelacionados includes it, with TipoRelacion set to the requested one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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

public sealed class TimbradorFactura
    : TimbradorBase<FacturaDto>
{
    private readonly IRepositorioFactura _repo;
    private readonly IConstructorXmlFactura _builder;

    public TimbradorFactura(
        IRepositorioFactura repo,
        IConstructorXmlFactura builder,
        IProveedorConfiguracionEmpresa configs,
        IValidadorCfdi validador,
        ISellador sellador,
        IPac pac,
        IAlmacenCfdi almacen,
        IProveedorCadenaOriginal cadena,
        IPoliticaReintentoBd politicaReintento,
        IRegistroPendientesRecovery registroPendientes,
        ILogger<TimbradorBase<FacturaDto>> log,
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

    protected override TipoComprobante Tipo => TipoComprobante.Factura;

    protected override Task<FacturaDto> ObtenerDtoAsync(int folio, CancellationToken ct)
        => _repo.ObtenerAsync(folio, ct);

    protected override (string Emisor, int Folio, DateTime Fecha) ExtraerEncabezado(FacturaDto dto)
        => (dto.Emisor.Rfc, dto.Folio, dto.Fecha);

    /// <summary>
    /// The context is built synchronously from the DTO alone, so it is wrapped in a completed task.
    /// </summary>
    protected override Task<ContextoCfdi> CrearContextoAsync(FacturaDto dto, CancellationToken ct)
        => Task.FromResult(ContextoCfdi.ParaFactura(dto));

    protected override XmlDocument ConstruirXml(FacturaDto dto) => _builder.Construir(dto);

    /// <summary>
    /// Returns a new DTO and leaves the one it was given as it was. It throws if the related folio
    /// has no UUID.
    /// </summary>
    protected override async Task<FacturaDto> AplicarRelacionAsync(
        FacturaDto dto,
        RelacionSolicitada relacion,
        CancellationToken ct)
    {
        // This is the same repository method that ObtenerUuidFiscalAsync uses, applied here to the
        // related folio instead of the folio being stamped.
        string? uuidRelacionado = await _repo.ObtenerUuidPorFolioAsync(relacion.RelacionadoFolio, ct)
            .ConfigureAwait(false);

        // A null, empty or blank UUID aborts the relation with InvalidOperationException, before
        // any list is built.
        if (string.IsNullOrWhiteSpace(uuidRelacionado))
        {
            throw new InvalidOperationException(
                $"El folio relacionado {relacion.RelacionadoFolio} no tiene UUID en Facturas_CFDI; " +
                "no se puede armar CfdiRelacionados.");
        }

        // Trimming keeps the duplicate check and the stored value free of surrounding whitespace.
        uuidRelacionado = uuidRelacionado.Trim();

        // A new list is built so the original DTO's collection is not modified. With null or empty
        // relations it starts empty.
        var relacionados = dto.CfdiRelacionados is { Count: > 0 }
            ? new List<UuidRelacionadoDto>(dto.CfdiRelacionados)
            : new List<UuidRelacionadoDto>();

        // An entry counts as a duplicate when its UUID matches after trimming, ignoring case, and
        // its relation type matches. A blank entry type falls back to dto.TipoRelacion. For
        // example, entry ("abc ", "") with document type "01" against request "ABC"/"01" is a
        // duplicate, but against request "ABC"/"04" it is added.
        var yaExiste = relacionados.Any(r =>
            string.Equals((r.Uuid ?? "").Trim(), uuidRelacionado, StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                string.IsNullOrEmpty(r.TipoRelacion) ? dto.TipoRelacion : r.TipoRelacion,
                relacion.TipoRelacion,
                StringComparison.Ordinal));

        if (!yaExiste)
            relacionados.Add(new UuidRelacionadoDto(uuidRelacionado, relacion.TipoRelacion));

        // The document-level TipoRelacion is replaced by the requested one even when the UUID was
        // already present.
        return dto with
        {
            TipoRelacion = relacion.TipoRelacion,
            CfdiRelacionados = relacionados
        };
    }

    protected override Task GuardarTimbradoEnRepoAsync(byte[] xmlTimbrado, int folio, string cadenaOriginal, CancellationToken ct)
        => _repo.GuardarTimbradoAsync(xmlTimbrado, folio, cadenaOriginal, ct);

    // UUID del timbre real desde Facturas_Master->CFDI (vivo, cancelado=0), no
    // Facturas_CFDI (log historico puede diferir). Con el candado del Repo
    // activo nunca devuelve null: si la fila esta cancelada, lanza con el UUID.
    protected override Task<string?> ObtenerUuidFiscalAsync(int folio, CancellationToken ct)
        => _repo.ObtenerUuidPorFolioAsync(folio, ct);
}
