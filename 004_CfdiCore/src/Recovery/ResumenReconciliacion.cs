namespace Cfdi.Core.Recovery;

/// <summary>
/// El balance de una corrida de la reconciliación. Fallidos y SanadosPorPac llevan default:
/// no se mueve nada de lo que ya lo construye.
/// </summary>
public sealed record ResumenReconciliacion(int Revisados, int Sanados, int Pospuestos, int Fallidos = 0,
  int SanadosPorPac = 0);
