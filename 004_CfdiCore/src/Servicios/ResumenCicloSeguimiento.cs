using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Resultado operativo de un ciclo de seguimiento de cancelaciones. El orquestador (worker) lo usa
/// para loguear el tick; el detalle por fila vive en <see cref="Cfdi.Core.Persistencia.IRepositorioSeguimientoCancelacion"/>.
/// <para>El modelo es <c>record</c>, no <c>sealed class</c>: POCO inmutable *de valor*, con igualdad
/// por valor gratis.</para>
/// </summary>
/// <param name="Revisados">Filas que el ciclo trabajó.</param>
/// <param name="Transiciones">Filas cuyo estado cambió en este ciclo; cada cambio va con su evento en el histórico.</param>
/// <param name="Adoptados">
/// Cancelaciones que el ERP reporta y que no estaban asentadas en la bitácora. Son cancelaciones
/// legítimas que deben auditarse igual.
/// </param>
/// <param name="Fallidos">Filas cuya consulta al SAT falló (red, error); se reintentan en el ciclo siguiente.</param>
/// <param name="Pendientes">
/// <b>Foto de las filas pendientes tras el ciclo</b>, tal como las devuelve el repositorio.
/// </param>
/// <param name="Habilitado">
/// <c>false</c> cuando el servicio está configurado en OFF y el ciclo fue un no-op. Así "no pasó
/// nada" es distinguible de "no hay nada pendiente".
/// </param>
/// <param name="Consultados">Consultas que el ciclo emitió realmente al SAT.</param>
public sealed record ResumenCicloSeguimiento(
    int Revisados,
    int Transiciones,
    int Adoptados,
    int Fallidos,
    IReadOnlyList<SeguimientoCancelacion> Pendientes,
    bool Habilitado = true,
    int Consultados = 0);
