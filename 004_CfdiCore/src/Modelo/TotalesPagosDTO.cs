using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace Cfdi.Core.Modelo;

/// <summary>
/// Each rate (16, 8 and 0 percent) keeps its own base and tax pair, while exempt operations carry
/// only a base because they produce no tax amount. All totals are plain decimals, so a total that
/// does not apply reads as 0 rather than as absent. Record equality compares every field.
/// </summary>
public sealed record TotalesPagosDto // Pagos20:Totales
(
    // Montos
    decimal MontoTotalPagos,                // MontoTotalPagos (Requerido)

    // Agrupaciones de Impuestos
    decimal TotalTrasladosBaseIVA16,
    decimal TotalTrasladosImpuestoIVA16,
    decimal TotalTrasladosBaseIVA8,
    decimal TotalTrasladosImpuestoIVA8,
    decimal TotalTrasladosBaseIVA0,
    decimal TotalTrasladosImpuestoIVA0,
    decimal TotalTrasladosBaseIVAExento,
    decimal TotalRetencionesIVA,
    decimal TotalRetencionesISR,
    decimal TotalRetencionesIEPS
);

/// <summary>
/// TipoCambioP is a plain decimal, so an omitted exchange rate reads as 0. ImpuestosP is the only
/// parameter with a default, so it must stay last. Record equality compares DocumentosRelacionados
/// and ImpuestosP lists by reference, so two payments holding equal but distinct lists are not
/// equal.
/// </summary>
public sealed record PagoIndividualDto // Pagos20:Pago
(
    // --- ATRIBUTOS DEL COMPLEMENTO ---
    // Pagos20:Pago@FechaPago (Requerido)
    [Required]
    DateTime FechaPago, 

    // Pagos20:Pago@FormaDePagoP (Requerido)
    [Required, MaxLength(2)]
    string FormaDePagoP, 

    // Pagos20:Pago@MonedaP (Requerido)
    [Required, MaxLength(3)]
    string MonedaP, 

    // Pagos20:Pago@TipoCambioP (Opcional, pero requerido si MonedaP no es MXN)
    decimal TipoCambioP, 

    // Pagos20:Pago@Monto (Requerido)
    [Required]
    decimal Monto, 

    // --- ATRIBUTOS DE TRANSFERENCIA / CHEQUE ---
    // Pagos20:Pago@NumOperacion (Opcional)
    [MaxLength(100)]
    string? NumOperacion, 

    // Pagos20:Pago@RfcEmisorCtaOrd (Opcional)
    [MaxLength(13)]
    string? RfcEmisorCtaOrd, 

    // Pagos20:Pago@NombreBancoOrdenante (Opcional)
    [MaxLength(300)]
    string? NombreBancoOrdenante, 

    // Pagos20:Pago@CtaOrdenante (Opcional)
    [MaxLength(50)]
    string? CtaOrdenante, 

    // Pagos20:Pago@RfcEmisorCtaBen (Opcional)
    [MaxLength(13)]
    string? RfcEmisorCtaBen,

    // Pagos20:Pago@CtaBeneficiario (Opcional)
    [MaxLength(50)]
    string? CtaBeneficiario,

    // --- ATRIBUTOS DE CADENA/SELLO ---
    // Pagos20:Pago@TipoCadPago (Opcional)
    [MaxLength(10)]
    string? TipoCadenaPago,       // Usamos TipoCadenaPago, asignado desde TipoCadPago

    // Pagos20:Pago@CertPago (Opcional)
    string? CertificadoPago,

    // Pagos20:Pago@CadPago (Opcional)
    string? CadenaPago,

    // Pagos20:Pago@SelloPago (Opcional)
    string? SelloPago,

    // --- NODOS ANIDADOS ---
    // Pagos20:Pago:DoctoRelacionado (Colección)
    IReadOnlyList<DocumentoRelacionadoDto> DocumentosRelacionados,

    // Pagos20:Pago:ImpuestosP (Opcional)
    ImpuestosPagoDto? ImpuestosP = null
);

// DTO para los impuestos del Pago (Pagos20:ImpuestosP)
public sealed record ImpuestosPagoDto // Pagos20:ImpuestosP
(
    // Colección de traslados
    IReadOnlyList<ImpuestoDto> TrasladosP,

    // Colección de retenciones
    IReadOnlyList<ImpuestoDto> RetencionesP

    // Nota: No hay TotalImpuestosTrasladados/Retenidos aquí.
);
