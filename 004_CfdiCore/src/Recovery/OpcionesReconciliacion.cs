namespace Cfdi.Core.Recovery;

/// <summary>
/// Perillas de una corrida de reconciliación. Por defecto no entra la ventana de revisión y no
/// hay tope de filas.
/// </summary>
public sealed record OpcionesReconciliacion(bool IncluirRevision = false, int? MaxFilas = null)
{
  /// <summary>
  /// The primary-constructor value passes the same check as init, so neither path can store zero or
  /// a negative cap.
  /// </summary>
  private readonly int? _maxFilas = Validado(MaxFilas);

  /// <summary>Tope de filas a tocar en una pasada (nulo = sin tope; si hay tope, al menos 1).</summary>
  public int? MaxFilas
  {
    get => _maxFilas;
    init => _maxFilas = Validado(value);
  }

  private static int? Validado(int? maxFilas)
  {
    // Null means no cap; 1 is the smallest allowed value.
    if (maxFilas is int n && n <= 0)
      throw new ArgumentOutOfRangeException(nameof(MaxFilas), n,
        "El tope de lote de la reconciliación tiene que ser al menos 1. «Sin tope» se dice con null, no con 0: " +
        "un 0 corta el ciclo antes de la primera fila y deja la corrida inerte sin que nadie se entere.");
    return maxFilas;
  }
}
