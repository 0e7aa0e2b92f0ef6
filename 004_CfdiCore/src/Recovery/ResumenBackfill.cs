namespace Cfdi.Core.Recovery;

/// <summary>
/// El balance de una corrida del backfill: cuántos venían rotos, cuántos no tenían fila
/// que quitar y cuántos salieron del limbo.
/// </summary>
public sealed record ResumenBackfill(int Revisados, int SinFilaFiscal, int Recuperados, int Fallidos);
