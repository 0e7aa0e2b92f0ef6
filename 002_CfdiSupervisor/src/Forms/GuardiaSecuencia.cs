namespace Cfdi.Supervisor.Forms;

/// <summary>
/// Descarta resultados asíncronos obsoletos.
/// </summary>
internal sealed class GuardiaSecuencia
{
    private long _ultimoEmitido;

    /// <summary>
    /// Each call makes every earlier token stale; only the newest passes EsVigente.
    /// </summary>
    public long Siguiente() => ++_ultimoEmitido;

    public bool EsVigente(long token) => token == _ultimoEmitido;
}
