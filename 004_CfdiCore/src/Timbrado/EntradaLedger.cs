using System;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Timbrado;

/// <summary>
/// Overdue ledger entry: a fiscal folio that was reserved and has not been stamped.
/// </summary>
/// <param name="Tipo">Type of voucher consuming the folio.</param>
/// <param name="Folio">Reserved fiscal folio.</param>
/// <param name="RfcEmisor">Issuer RFC on whose behalf the folio is owned.</param>
/// <param name="Duenio">Owner of the reservation, optional.</param>
/// <param name="EnvioIniciado">Time at which sending started; null if it has not started.</param>
/// <param name="Intento">Sending attempt number; null if sending has not started.</param>
/// <param name="Estado">Ledger state. <see cref="EnProceso"/> marks an attempt in flight.</param>
public sealed record EntradaLedgerVencida(
    TipoComprobante Tipo,
    int Folio,
    string RfcEmisor,
    string? Duenio = null,
    DateTime? EnvioIniciado = null,
    int? Intento = null,
    string? Estado = null)
{

  /// <summary>Value of <see cref="Estado"/> for an attempt in flight.</summary>
  public const string EnProceso = "EN_PROCESO";


  /// <summary>Indicates whether <see cref="Estado"/> equals <see cref="EnProceso"/> (case-insensitive).</summary>
  public bool EsEnProceso => String.Equals(Estado, EnProceso, StringComparison.OrdinalIgnoreCase);

};

/// <summary>
/// Stored pre-stamp data: the serialized XML and the time it was stored.
/// </summary>
/// <param name="Xml">Serialized XML.</param>
/// <param name="Creado">Time at which the pre-stamp was stored.</param>
public sealed record PreTimbreGuardado(byte[] Xml, DateTime Creado);

/// <summary>
/// Ledger entry in the stamped state, carrying the fiscal UUID of the voucher.
/// </summary>
/// <param name="Tipo">Type of the stamped voucher.</param>
/// <param name="Folio">Folio of the stamped voucher.</param>
/// <param name="Uuid">Fiscal UUID of the stamped voucher.</param>
/// <param name="RfcEmisor">Issuer RFC on whose behalf the folio was reserved.</param>
public sealed record EntradaLedgerTimbrada(
    TipoComprobante Tipo,
    int Folio,
    string Uuid,
    string RfcEmisor);

/// <summary>
/// Helpers of the <see cref="TipoComprobante"/> ↔ character mapping used by the ledger
/// (<c>'F'|'P'|'E'|'T'</c>).
/// </summary>
public static class MapeoTipoLedger
{
  /// <summary>Maps <see cref="TipoComprobante"/> to the ledger character (<c>'F'|'P'|'E'|'T'</c>).</summary>
  /// <param name="tipo">Type of voucher to be mapped.</param>
  /// <returns>The ledger character (<c>"F"</c> for Factura, <c>"P"</c> for Pago, <c>"E"</c> for Documento, <c>"T"</c> for Traslado).</returns>
  /// <exception cref="ArgumentOutOfRangeException"><paramref name="tipo"/> is not a supported value.</exception>
  public static String ACaracter(TipoComprobante tipo)
      => tipo switch
      {
        TipoComprobante.Factura => "F",
        TipoComprobante.Pago => "P",
        TipoComprobante.Documento => "E",
        TipoComprobante.Traslado => "T",
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo no soportado en el ledger."),
      };

  /// <summary>Inverse of <see cref="ACaracter"/>.</summary>
  /// <param name="caracter">Ledger character of the voucher type.</param>
  /// <returns>The corresponding <see cref="TipoComprobante"/> value.</returns>
  /// <exception cref="ArgumentOutOfRangeException"><paramref name="caracter"/> outside <c>'F'|'P'|'E'|'T'</c>.</exception>
  public static TipoComprobante DesdeCaracter(String caracter)
      => caracter switch
      {
        "F" => TipoComprobante.Factura,
        "P" => TipoComprobante.Pago,
        "E" => TipoComprobante.Documento,
        "T" => TipoComprobante.Traslado,
        _ => throw new ArgumentOutOfRangeException(nameof(caracter), caracter, "Carácter de tipo de ledger desconocido."),
      };

};
