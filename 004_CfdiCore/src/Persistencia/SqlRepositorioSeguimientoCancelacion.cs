/*
 * Persists the lifecycle of a CFDI cancellation request in SQL Server as one tracking row per
 * (tipo, folio) key, plus a separate event log that only grows. Each public method gets a
 * connection from the tenant provider, builds a parameterized text command from one of the inline
 * SQL constants, and stamps it with a single @ahora_utc instant. Write methods report success as
 * "at least one row affected". The allowed state transitions are enforced by the WHERE clauses in
 * SQL, not in C#: CONFIRMADA and ABANDONADA rows are closed, and only the upsert with reabrir can
 * revive them. Read methods share MapearFila, which turns stored text back into enums and tags
 * dates as UTC.
 */
using System.Data;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Sat;
using Cfdi.Core.Timbrado;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Implementación SQL del repositorio de seguimiento de cancelación sobre
/// <c>dbo.CFDI_Cancelacion_Seguimiento</c> y
/// <c>dbo.CFDI_Cancelacion_Eventos</c>.
/// </summary>
public sealed class SqlRepositorioSeguimientoCancelacion
    : IRepositorioSeguimientoCancelacion
{
    /// <summary>SQL inline de alta/actualización del seguimiento.</summary>
    /// <remarks>
    /// Upsert por llave <c>(tipo, folio)</c>: si la fila existe y no está
    /// cerrada (o se pide reabrir) se actualiza; si no existe se crea. Los
    /// <c>COALESCE</c> dejan intacto lo que ya estaba cuando el parámetro
    /// llega nulo. Devuelve una fila con columnas <c>resultado</c>
    /// (<c>ALTA</c> / <c>ACTUALIZADA</c> / <c>SIN_CAMBIO</c> /
    /// <c>REABIERTA</c>) y <c>estado_previo</c>.
    /// </remarks>
    internal const string SqlUpsertSolicitud = """
DECLARE @estado_previo VARCHAR(20);
SELECT @estado_previo = estado
  FROM dbo.CFDI_Cancelacion_Seguimiento
 WHERE tipo = @tipo AND folio = @folio;

DECLARE @reabriendo BIT = CASE
    WHEN @estado_previo IN ('CONFIRMADA','ABANDONADA') AND @reabrir = 1 THEN 1
    ELSE 0
END;

UPDATE dbo.CFDI_Cancelacion_Seguimiento
   SET uuid             = COALESCE(@uuid, uuid),
       rfc_emisor       = COALESCE(@rfc_emisor, rfc_emisor),
       rfc_receptor     = COALESCE(@rfc_receptor, rfc_receptor),
       total            = COALESCE(@total, total),
       estado           = CASE WHEN @estado = 'SOLICITADA' AND estado IN ('EN_PROCESO','CONFIRMABLE')
                                THEN estado ELSE @estado END,
       motivo           = COALESCE(motivo, @motivo),
       folio_sustituto  = COALESCE(@folio_sustituto, folio_sustituto),
       usuario_solicito = COALESCE(usuario_solicito, @usuario_solicito),
       solicitada_utc   = CASE WHEN @estado = 'SOLICITADA' AND estado NOT IN ('EN_PROCESO','CONFIRMABLE')
                                THEN @solicitada_utc ELSE COALESCE(solicitada_utc, @solicitada_utc) END,
       plazo_limite_utc = CASE WHEN @estado = 'SOLICITADA' AND estado NOT IN ('EN_PROCESO','CONFIRMABLE')
                                THEN @plazo_limite_utc ELSE COALESCE(plazo_limite_utc, @plazo_limite_utc) END,
       sat_estado               = CASE WHEN @reabriendo = 1 THEN @sat_estado      ELSE COALESCE(@sat_estado, sat_estado) END,
       sat_estatus_cancelacion  = CASE WHEN @reabriendo = 1 THEN @sat_estatus     ELSE COALESCE(@sat_estatus, sat_estatus_cancelacion) END,
       sat_es_cancelable        = CASE WHEN @reabriendo = 1 THEN @sat_cancelable  ELSE COALESCE(@sat_cancelable, sat_es_cancelable) END,
       sat_codigo_estatus       = CASE WHEN @reabriendo = 1 THEN @sat_codigo      ELSE COALESCE(@sat_codigo, sat_codigo_estatus) END,
       ultima_consulta_utc      = CASE WHEN @reabriendo = 1 THEN @ultima_consulta_utc ELSE COALESCE(@ultima_consulta_utc, ultima_consulta_utc) END,
       consultas         = CASE
                                WHEN @estado = 'SOLICITADA' AND estado NOT IN ('EN_PROCESO','CONFIRMABLE') THEN @consultas
                                WHEN @reabriendo = 1 THEN consultas + @consultas
                                ELSE consultas
                            END,
       confirmada_utc    = CASE WHEN @reabriendo = 1 THEN NULL ELSE confirmada_utc END,
       usuario_confirmo  = CASE WHEN @reabriendo = 1 THEN NULL ELSE usuario_confirmo END,
       acuse_persistido  = CASE WHEN @reabriendo = 1 THEN CONVERT(BIT, 0) ELSE acuse_persistido END,
       -- N4 (review final 3): una reapertura REAL no debe cargar la
       -- cuenta de confirmaciones fallidas de un ciclo de vida ya
       -- cerrado a la fila resucitada.
       intentos_confirmacion_fallidos = CASE WHEN @reabriendo = 1 THEN 0 ELSE intentos_confirmacion_fallidos END,
       -- Un intento nuevo empieza limpio: el error del intento anterior no
       -- puede seguir leyéndose como el estado de hoy.
       ultimo_error     = NULL,
       ultimo_error_utc = NULL,
       aplicacion       = @aplicacion,
       [version]        = @version,
       actualizado      = @ahora_utc
 WHERE tipo = @tipo AND folio = @folio
   AND (estado NOT IN ('CONFIRMADA','ABANDONADA') OR @reabrir = 1);

DECLARE @filas_actualizadas INT = @@ROWCOUNT;
DECLARE @filas_insertadas INT = 0;

IF @filas_actualizadas = 0
BEGIN
    -- N2 (review final 2): la fila recién creada trae la evidencia SAT
    -- que la originó (el barrido retro SIEMPRE consulta antes de dar de
    -- alta) — antes el INSERT descartaba sat_estado/
    -- sat_estatus_cancelacion/sat_es_cancelable/sat_codigo_estatus/
    -- ultima_consulta_utc/consultas y la fila nacía pintando "nunca se
    -- consultó" en el grid, justo lo opuesto de lo que en verdad pasó.
    INSERT INTO dbo.CFDI_Cancelacion_Seguimiento
        (tipo, folio, uuid, rfc_emisor, rfc_receptor, total, estado, origen,
         motivo, folio_sustituto, usuario_solicito, solicitada_utc,
         plazo_limite_utc, sat_estado, sat_estatus_cancelacion, sat_es_cancelable,
         sat_codigo_estatus, ultima_consulta_utc, consultas, confirmada_utc,
         usuario_confirmo, acuse_persistido, aplicacion, [version], creado, actualizado)
    SELECT @tipo, @folio, @uuid, @rfc_emisor, @rfc_receptor, @total, @estado, @origen,
           @motivo, @folio_sustituto, @usuario_solicito, @solicitada_utc,
           @plazo_limite_utc, @sat_estado, @sat_estatus, @sat_cancelable,
           @sat_codigo, @ultima_consulta_utc, @consultas, @confirmada_utc,
           @usuario_confirmo, @acuse_persistido, @aplicacion, @version, @ahora_utc, @ahora_utc
    WHERE NOT EXISTS (SELECT 1 FROM dbo.CFDI_Cancelacion_Seguimiento
                      WHERE tipo = @tipo AND folio = @folio);

    SET @filas_insertadas = @@ROWCOUNT;
END

SELECT
    CASE
        WHEN @filas_insertadas > 0 THEN 'ALTA'
        WHEN @filas_actualizadas > 0 AND @estado_previo IN ('CONFIRMADA','ABANDONADA') THEN 'REABIERTA'
        WHEN @filas_actualizadas > 0 THEN 'ACTUALIZADA'
        ELSE 'SIN_CAMBIO'
    END AS resultado,
    @estado_previo AS estado_previo;
""";

    /// <summary>
    /// SQL inline de lectura de pendientes: filas con
    /// <c>estado NOT IN ('CONFIRMADA','ABANDONADA')</c>, ordenadas por
    /// <c>plazo_limite_utc</c> (con NULL al final) y luego por
    /// <c>solicitada_utc</c>.
    /// </summary>
    internal const string SqlListarPendientes = """
SELECT tipo, folio, uuid, rfc_emisor, rfc_receptor, total, estado, origen,
       motivo, folio_sustituto, usuario_solicito, solicitada_utc, plazo_limite_utc,
       sat_estado, sat_estatus_cancelacion, sat_es_cancelable, sat_codigo_estatus,
       ultima_consulta_utc, consultas, consultas_fallidas,
       confirmada_utc, usuario_confirmo, acuse_persistido, nota,
       intentos_confirmacion_fallidos, ultimo_error, ultimo_error_utc
  FROM dbo.CFDI_Cancelacion_Seguimiento
 WHERE estado NOT IN ('CONFIRMADA','ABANDONADA')
 ORDER BY CASE WHEN plazo_limite_utc IS NULL THEN 1 ELSE 0 END,
          plazo_limite_utc,
          solicitada_utc,
          tipo, folio;
""";

    /// <summary>SQL inline de lectura por llave <c>(tipo, folio)</c>.</summary>
    internal const string SqlObtenerPorFolio = """
SELECT TOP 1
       tipo, folio, uuid, rfc_emisor, rfc_receptor, total, estado, origen,
       motivo, folio_sustituto, usuario_solicito, solicitada_utc, plazo_limite_utc,
       sat_estado, sat_estatus_cancelacion, sat_es_cancelable, sat_codigo_estatus,
       ultima_consulta_utc, consultas, consultas_fallidas,
       confirmada_utc, usuario_confirmo, acuse_persistido, nota,
       intentos_confirmacion_fallidos, ultimo_error, ultimo_error_utc
  FROM dbo.CFDI_Cancelacion_Seguimiento
 WHERE tipo = @tipo AND folio = @folio;
""";

    /// <summary>
    /// SQL inline de actualización tras una consulta al SAT. Nunca toca filas
    /// confirmadas ni abandonadas. Si la fila aún no tiene plazo y el SAT la
    /// reporta cancelable con aceptación, deriva un plazo de 72 horas desde
    /// la solicitud, y registra el fallo cuando <c>errorConsulta</c> no es
    /// nulo (<c>consultas_fallidas + 1</c>).
    /// </summary>
    internal const string SqlActualizarConsulta = """
UPDATE dbo.CFDI_Cancelacion_Seguimiento
   SET estado = @estado,
       sat_estado = COALESCE(@sat_estado, sat_estado),
       sat_estatus_cancelacion = COALESCE(@sat_estatus, sat_estatus_cancelacion),
       sat_es_cancelable = COALESCE(@sat_cancelable, sat_es_cancelable),
       sat_codigo_estatus = COALESCE(@sat_codigo, sat_codigo_estatus),
       plazo_limite_utc = CASE
                               WHEN plazo_limite_utc IS NOT NULL THEN plazo_limite_utc
                               WHEN @es_cancelable_aceptacion = 1
                                   THEN DATEADD(HOUR, 72, COALESCE(solicitada_utc, @ahora_utc))
                               ELSE plazo_limite_utc
                           END,
       ultima_consulta_utc = @ahora_utc,
       consultas = consultas + @incrementa_consultas,
       consultas_fallidas = consultas_fallidas + @fallida,
       confirmada_utc   = CASE WHEN @estado = 'CONFIRMADA' THEN @ahora_utc ELSE confirmada_utc END,
       usuario_confirmo = CASE WHEN @estado = 'CONFIRMADA' THEN NULL ELSE usuario_confirmo END,
       acuse_persistido = CASE WHEN @estado = 'CONFIRMADA' THEN CONVERT(BIT, 0) ELSE acuse_persistido END,
       -- N4 (review final 3): el cierre automático del ciclo también
       -- cuenta como el "intento exitoso" que reinicia la cuenta de
       -- confirmaciones fallidas, aunque no haya pasado por el
       -- confirmador firmado.
       intentos_confirmacion_fallidos = CASE WHEN @estado = 'CONFIRMADA' THEN 0 ELSE intentos_confirmacion_fallidos END,
       -- El error guardado describe el ÚLTIMO INTENTO de solicitud. En cuanto
       -- el SAT muestra que el trámite avanzó (en proceso, listo para
       -- confirmar, o cerrado), ese texto ya no describe la realidad de la
       -- fila y se retira: dejarlo puesto haría leer como problema de hoy algo
       -- que el propio SAT acaba de superar. En cualquier otro estado se
       -- conserva — una fila que sigue en Exposición legal tras un rechazo
       -- necesita seguir mostrando por qué.
       ultimo_error     = CASE WHEN @estado IN ('EN_PROCESO','CONFIRMABLE','CONFIRMADA')
                                THEN NULL ELSE ultimo_error END,
       ultimo_error_utc = CASE WHEN @estado IN ('EN_PROCESO','CONFIRMABLE','CONFIRMADA')
                                THEN NULL ELSE ultimo_error_utc END,
       aplicacion = @aplicacion,
       [version] = @version,
       actualizado = @ahora_utc
 WHERE tipo = @tipo AND folio = @folio
   AND estado NOT IN ('CONFIRMADA','ABANDONADA');
""";

    /// <summary>SQL inline de cierre de confirmación (estado = CONFIRMADA).</summary>
    internal const string SqlCerrarConfirmada = """
UPDATE dbo.CFDI_Cancelacion_Seguimiento
   SET estado           = 'CONFIRMADA',
       confirmada_utc   = @ahora_utc,
       usuario_confirmo = @usuario,
       acuse_persistido = @acuse,
       -- N4 (review final 3): el cierre firmado es el "intento
       -- exitoso" que reinicia la cuenta de confirmaciones fallidas.
       intentos_confirmacion_fallidos = 0,
       aplicacion       = @aplicacion,
       [version]        = @version,
       actualizado      = @ahora_utc
 WHERE tipo = @tipo AND folio = @folio
   AND estado <> 'ABANDONADA';
""";

    /// <summary>
    /// Suma uno a <c>intentos_confirmacion_fallidos</c> sin tocar el estado:
    /// el paso 3 del proceso de confirmación expira los 5 minutos del paso 2 y
    /// reintenta, y este contador es lo que evalúa el
    /// umbral configurable de abandono. Un intento exitoso lo reinicia en
    /// <see cref="SqlCerrarConfirmada"/> y en <see cref="SqlActualizarConsulta"/>.
    /// </summary>
    internal const string SqlIncrementarIntentoConfirmacionFallido = """
UPDATE dbo.CFDI_Cancelacion_Seguimiento
   SET intentos_confirmacion_fallidos = intentos_confirmacion_fallidos + 1,
       actualizado = @ahora_utc
 WHERE tipo = @tipo AND folio = @folio;
""";

    /// <summary>
    /// SQL inline de abandono (estado = ABANDONADA con nota obligatoria).
    /// Nunca afecta filas ya confirmadas ni abandonadas. Una fila en
    /// CONFIRMABLE solo se abandona cuando <c>umbralConfirmable</c> es al
    /// menos 1 y ya acumuló esa cantidad de confirmaciones fallidas; con
    /// <c>umbralConfirmable &lt; 1</c> una fila CONFIRMABLE no se abandona.
    /// En los demás estados abiertos abandonar siempre está permitido. La
    /// nota no puede venir en blanco.
    /// </summary>
    internal const string SqlAbandonar = """
UPDATE dbo.CFDI_Cancelacion_Seguimiento
   SET estado      = 'ABANDONADA',
       nota        = @nota,
       aplicacion  = @aplicacion,
       [version]   = @version,
       actualizado = @ahora_utc
 WHERE tipo = @tipo AND folio = @folio
   AND estado NOT IN ('CONFIRMADA', 'ABANDONADA')
   AND NOT (estado = 'CONFIRMABLE'
            AND (@umbral < 1 OR intentos_confirmacion_fallidos < @umbral))
   AND LEN(LTRIM(RTRIM(@nota))) > 0;
""";

    /// <summary>SQL inline de registro de evento en la bitácora de eventos.</summary>
    internal const string SqlInsertarEvento = """
INSERT INTO dbo.CFDI_Cancelacion_Eventos
    (tipo, folio, evento, estado_anterior, estado_nuevo, sat_estado,
     usuario, detalle, aplicacion, [version], momento_utc)
VALUES (@tipo, @folio, @evento, @anterior, @nuevo, @sat_estado,
        @usuario, @detalle, @aplicacion, @version, @ahora_utc);
""";

    /// <summary>SQL inline de registro de una solicitud rechazada: solo afecta filas que
    /// siguen en <c>SOLICITADA</c>; las devuelve a <c>estado_previo</c> (o conserva el
    /// estado si no llega), limpia <c>solicitada_utc</c> y <c>plazo_limite_utc</c> y guarda
    /// el motivo en <c>ultimo_error</c>.
    /// </summary>
    internal const string SqlRegistrarSolicitudRechazada = """
UPDATE dbo.CFDI_Cancelacion_Seguimiento
   SET estado           = COALESCE(@estado_previo, estado),
       solicitada_utc   = NULL,
       plazo_limite_utc = NULL,
       ultimo_error     = @mensaje,
       ultimo_error_utc = @ahora_utc,
       actualizado      = @ahora_utc
 WHERE tipo = @tipo AND folio = @folio
   AND estado = 'SOLICITADA';
""";

    /// <summary>
    /// Source of connections. Every method asks it for a new connection and disposes it with await
    /// using, so no connection or transaction spans two calls and callers sequence the steps
    /// themselves.
    /// </summary>
    private readonly IConexionTenant _conexion;
    /// <summary>
    /// Snapshot taken from IOptions.Value at construction. Only TimeoutSegundos is read, and it
    /// becomes the CommandTimeout of every command this class builds.
    /// </summary>
    private readonly OpcionesBaseDatos _opciones;

    /// <summary>Crea el repositorio sobre la conexión actual del request y las opciones de SQL.</summary>
    /// <param name="conexion">Proveedor de conexiones por tenant (abierta).</param>
    /// <param name="opciones">Opciones de SQL (timeout de comando).</param>
    /// <exception cref="ArgumentNullException">Cualquier argumento es <see langword="null"/>.</exception>
    public SqlRepositorioSeguimientoCancelacion(IConexionTenant conexion,
        IOptions<OpcionesBaseDatos> opciones)
    {
        // Both dependencies are checked once here, so the methods below dereference the fields
        // without further checks.
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);
        _conexion = conexion;
        _opciones = opciones.Value;
    }

    /// <inheritdoc />
    public async Task<ResultadoAltaSeguimiento> RegistrarSolicitudAsync(
        SeguimientoCancelacion fila, bool reabrir = false, CancellationToken ct = default)
    {
        // The row is dereferenced for nearly every parameter below, so a null row is rejected
        // before any database work starts.
        ArgumentNullException.ThrowIfNull(fila);
        // Mapped before the connection is requested, so a Traslado fails with
        // ArgumentOutOfRangeException without touching the database.
        var tipo = CaracterTipo(fila.Tipo);

        // The connection, command and reader are declared with await using in that order, so they
        // are disposed in reverse: reader first, then command, then connection.
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // The batch reads the previous estado, updates the row only if it is open (or if reabrir
        // is set), and inserts only if that update touched nothing and no row with the key exists.
        // For example, a CONFIRMADA row with reabrir false updates 0 rows, the insert is blocked
        // by NOT EXISTS, and the result is SIN_CAMBIO with estado_previo CONFIRMADA. With reabrir
        // true, the same row comes back as REABIERTA.
        cmd.CommandText = SqlUpsertSolicitud;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        // The single timestamp feeds both creado and actualizado in the INSERT, so a newly created
        // row has the two columns equal to the instant.
        AgregarAhoraUtc(cmd);
        // @tipo and @folio form the lookup key used by the SELECT, the UPDATE and the NOT EXISTS
        // guard. All three must agree, or the batch could both miss the row and be blocked from
        // inserting it.
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = tipo });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = fila.Folio });
        // A null here becomes DBNull, and the UPDATE's COALESCE(@uuid, uuid) treats that as "keep
        // the stored value". The same pattern applies to the RFCs, total and folio_sustituto.
        cmd.Parameters.Add(new SqlParameter("@uuid", SqlDbType.Char, 36)
            { Value = (object?)fila.Uuid ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@rfc_emisor", SqlDbType.VarChar, 13)
            { Value = (object?)fila.RfcEmisor ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@rfc_receptor", SqlDbType.VarChar, 13)
            { Value = (object?)fila.RfcReceptor ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@total", SqlDbType.Decimal)
            { Precision = 18, Scale = 6, Value = (object?)fila.Total ?? DBNull.Value });
        // The estado is written as given, except when it is SOLICITADA and the row is already
        // EN_PROCESO or CONFIRMABLE. In that case the stored state is kept, so a repeated request
        // cannot move a row backwards.
        cmd.Parameters.Add(new SqlParameter("@estado", SqlDbType.VarChar, 20)
            { Value = MapeoEstadoSeguimiento.ATexto(fila.Estado) });
        // Origen is only used by the INSERT. Updates never change the origin recorded when the row
        // was created.
        cmd.Parameters.Add(new SqlParameter("@origen", SqlDbType.VarChar, 10)
            { Value = MapeoOrigenSeguimiento.ATexto(fila.Origen) });
        // The COALESCE order for motivo is reversed: the stored motivo wins, and the new value
        // only fills a NULL. The first reason recorded therefore sticks across later requests.
        cmd.Parameters.Add(new SqlParameter("@motivo", SqlDbType.Char, 2)
            { Value = (object?)fila.Motivo ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@folio_sustituto", SqlDbType.VarChar, 36)
            { Value = (object?)fila.FolioSustituto ?? DBNull.Value });
        // Same first-value-wins rule as motivo: the original requester is kept once set.
        cmd.Parameters.Add(new SqlParameter("@usuario_solicito", SqlDbType.Int)
            { Value = (object?)fila.UsuarioSolicito ?? DBNull.Value });
        // Both solicitada_utc and plazo_limite_utc are replaced when the request is SOLICITADA
        // over a row that is not in progress. Otherwise they only fill a NULL. Example: a row
        // EN_PROCESO keeps its original request time and deadline even if this call brings newer
        // ones.
        cmd.Parameters.Add(new SqlParameter("@solicitada_utc", SqlDbType.DateTime2)
            { Value = (object?)fila.SolicitadaUtc ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@plazo_limite_utc", SqlDbType.DateTime2)
            { Value = (object?)fila.PlazoLimiteUtc ?? DBNull.Value });
        // Evidencia SAT — el barrido retro la consultó
        // ANTES de dar de alta y la fila nacía pintando "nunca se consultó".
        cmd.Parameters.Add(new SqlParameter("@sat_estado", SqlDbType.VarChar, 20)
            { Value = (object?)fila.SatEstado ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@sat_estatus", SqlDbType.VarChar, 60)
            { Value = (object?)fila.SatEstatusCancelacion ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@sat_cancelable", SqlDbType.VarChar, 40)
            { Value = (object?)fila.SatEsCancelable ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@sat_codigo", SqlDbType.VarChar, 120)
            { Value = (object?)fila.SatCodigoEstatus ?? DBNull.Value });
        // When actually reopening a closed row, the SAT fields and ultima_consulta_utc are
        // overwritten even with NULL, so stale evidence from the closed cycle does not survive. In
        // every other case a NULL keeps what is stored.
        cmd.Parameters.Add(new SqlParameter("@ultima_consulta_utc", SqlDbType.DateTime2)
            { Value = (object?)fila.UltimaConsultaUtc ?? DBNull.Value });
        // How consultas is set depends on the case. A fresh SOLICITADA over a not-in-progress row
        // replaces it with this value. A reopening without that condition adds it (old 4 + new 1 =
        // 5). Otherwise the count is untouched. When both conditions hold, the first CASE branch
        // wins and the count is replaced.
        cmd.Parameters.Add(new SqlParameter("@consultas", SqlDbType.Int)
            { Value = fila.Consultas });
        // The confirmation values are used only by the INSERT. The UPDATE ignores them: it clears
        // confirmada_utc, usuario_confirmo and acuse_persistido on a real reopening and keeps them
        // otherwise.
        cmd.Parameters.Add(new SqlParameter("@confirmada_utc", SqlDbType.DateTime2)
            { Value = (object?)fila.ConfirmadaUtc ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@usuario_confirmo", SqlDbType.Int)
            { Value = (object?)fila.UsuarioConfirmo ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@acuse_persistido", SqlDbType.Bit)
            { Value = fila.AcusePersistido });
        // Every write stamps the application name and version, so the last writer of a row can be
        // identified.
        cmd.Parameters.Add(new SqlParameter("@aplicacion", SqlDbType.VarChar, 40)
            { Value = "cfdi" });
        cmd.Parameters.Add(new SqlParameter("@version", SqlDbType.VarChar, 40)
            { Value = InfoAplicacion.Version });
        // reabrir alone does not reopen anything. It widens the UPDATE's WHERE to closed rows, and
        // only a row whose previous estado was CONFIRMADA or ABANDONADA gets the reset treatment.
        // On an open row it behaves like a plain update.
        cmd.Parameters.Add(new SqlParameter("@reabrir", SqlDbType.Bit) { Value = reabrir });

        // Only the batch's final SELECT produces a result set, so a single ReadAsync reaches the
        // resultado and estado_previo row.
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Defensive path: if no row comes back, the call is reported as unchanged with no
            // previous state.
            return new ResultadoAltaSeguimiento(ResultadoUpsertSeguimiento.SinCambio, null);
        }

        // MapearResultadoUpsert throws on any text outside the four the batch can emit, so a
        // change to the SQL labels fails loudly instead of being misreported.
        var resultado = MapearResultadoUpsert(reader.GetString(reader.GetOrdinal("resultado")));
        var colPrevio = reader.GetOrdinal("estado_previo");
        // estado_previo is NULL when no row existed before the batch, which is the ALTA case, so
        // callers get null rather than a mapped state.
        var estadoPrevio = reader.IsDBNull(colPrevio)
            ? (EstadoSeguimientoCancelacion?)null
            : MapeoEstadoSeguimiento.DesdeTexto(reader.GetString(colPrevio));
        return new ResultadoAltaSeguimiento(resultado, estadoPrevio);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SeguimientoCancelacion>> ListarPendientesAsync(
        CancellationToken ct = default)
    {
        // All pending rows are materialized before returning. When nothing is open, the result is
        // an empty list, never null.
        var resultado = new List<SeguimientoCancelacion>();
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // Rows with a deadline come first, soonest deadline first; rows without a deadline go
        // last. Ties are broken by solicitada_utc, then tipo and folio, so the order is fully
        // deterministic. Example: deadlines Tue, Mon and NULL come back as Mon, Tue, NULL.
        cmd.CommandText = SqlListarPendientes;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Each row goes through MapearFila, which requires every listed column to be present
            // by name.
            resultado.Add(MapearFila(reader));
        }
        return resultado;
    }

    /// <inheritdoc />
    public async Task<SeguimientoCancelacion?> ObtenerAsync(
        TipoComprobante tipo, int folio, CancellationToken ct = default)
    {
        // Validated before opening the connection, so a Traslado lookup throws instead of
        // returning null.
        var caracterTipo = CaracterTipo(tipo);
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // Unlike the pending list, this lookup also returns CONFIRMADA and ABANDONADA rows.
        // Callers can use it to see a closed state.
        cmd.CommandText = SqlObtenerPorFolio;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = caracterTipo });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Returns null when no row has the key. Otherwise only the first row is mapped.
        return await reader.ReadAsync(ct).ConfigureAwait(false) ? MapearFila(reader) : null;
    }

    /// <inheritdoc />
    public async Task<bool> ActualizarConsultaAsync(
        TipoComprobante tipo, int folio, EstadoSeguimientoCancelacion estadoNuevo,
        EstadoSatCfdi? sat, string? errorConsulta, bool consultoAlSat = true,
        CancellationToken ct = default)
    {
        var caracterTipo = CaracterTipo(tipo);
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // Only open rows are touched. SAT fields use COALESCE, so a null SAT answer keeps the
        // stored evidence. The deadline is set only once: if it is still NULL and the SAT reports
        // acceptance, it becomes solicitada_utc plus 72 hours, or now plus 72 hours when there is
        // no request time. Example: requested Monday 10:00 UTC gives a deadline of Thursday 10:00
        // UTC.
        cmd.CommandText = SqlActualizarConsulta;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        AgregarAhoraUtc(cmd);
        // Case-insensitive ordinal substring test. A null sat or a null EsCancelable gives false.
        // Example: "Cancelable con aceptación" yields true and "Cancelable sin aceptación" yields
        // false. Ordinal comparison does not fold accents, so the accented spelling is the one
        // that matches.
        var cancelableConAceptacion = sat?.EsCancelable?.Contains(
            "con aceptación", StringComparison.OrdinalIgnoreCase) ?? false;
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = caracterTipo });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });
        cmd.Parameters.Add(new SqlParameter("@estado", SqlDbType.VarChar, 20)
            { Value = MapeoEstadoSeguimiento.ATexto(estadoNuevo) });
        // A null sat gives a null text here, which the COALESCE in the SQL reads as "keep the
        // current sat_estado".
        cmd.Parameters.Add(new SqlParameter("@sat_estado", SqlDbType.VarChar, 20)
            { Value = (object?)TextoEstadoSat(sat) ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@sat_estatus", SqlDbType.VarChar, 60)
            { Value = (object?)sat?.EstatusCancelacion ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@sat_cancelable", SqlDbType.VarChar, 40)
            { Value = (object?)sat?.EsCancelable ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@sat_codigo", SqlDbType.VarChar, 120)
            { Value = (object?)sat?.CodigoEstatus ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@es_cancelable_aceptacion", SqlDbType.Bit)
            { Value = cancelableConAceptacion });
        // Only the presence of an error counts: any non-null errorConsulta, including an empty
        // string, adds 1 to consultas_fallidas. The message itself is not stored by this command.
        cmd.Parameters.Add(new SqlParameter("@fallida", SqlDbType.Int)
            { Value = errorConsulta is null ? 0 : 1 });
        // With consultoAlSat false, the caller records a state change without counting a
        // consultation. ultima_consulta_utc is still set to now by the SQL.
        cmd.Parameters.Add(new SqlParameter("@incrementa_consultas", SqlDbType.Int)
            { Value = consultoAlSat ? 1 : 0 });
        cmd.Parameters.Add(new SqlParameter("@aplicacion", SqlDbType.VarChar, 40)
            { Value = "cfdi" });
        cmd.Parameters.Add(new SqlParameter("@version", SqlDbType.VarChar, 40)
            { Value = InfoAplicacion.Version });

        // Zero rows means the key does not exist or the row is already closed. Both are reported
        // as false.
        var filas = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return filas > 0;
    }

    /// <inheritdoc />
    public async Task<bool> CerrarConfirmadaAsync(
        TipoComprobante tipo, int folio, int? usuarioConfirmo, bool acusePersistido,
        CancellationToken ct = default)
    {
        // Same early type check as the other key-based methods, before any connection is
        // requested.
        var caracterTipo = CaracterTipo(tipo);
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // Closes from any state except ABANDONADA, including a row that is already CONFIRMADA.
        // Such a repeat call returns true and overwrites confirmada_utc, usuario_confirmo and
        // acuse_persistido. The failed-confirmation counter goes back to 0. ultimo_error is not
        // touched by this command.
        cmd.CommandText = SqlCerrarConfirmada;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        AgregarAhoraUtc(cmd);
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = caracterTipo });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });
        // A null confirming user is stored as NULL, which is the same shape the automatic close in
        // ActualizarConsultaAsync leaves behind.
        cmd.Parameters.Add(new SqlParameter("@usuario", SqlDbType.Int)
            { Value = (object?)usuarioConfirmo ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@acuse", SqlDbType.Bit) { Value = acusePersistido });
        cmd.Parameters.Add(new SqlParameter("@aplicacion", SqlDbType.VarChar, 40)
            { Value = "cfdi" });
        cmd.Parameters.Add(new SqlParameter("@version", SqlDbType.VarChar, 40)
            { Value = InfoAplicacion.Version });

        // False only when the key is missing or the row is ABANDONADA.
        var filas = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return filas > 0;
    }

    /// <inheritdoc />
    public async Task<bool> AbandonarAsync(
        TipoComprobante tipo, int folio, int usuario, string nota, int umbralConfirmable,
        CancellationToken ct = default)
    {
        // Type validation happens first, so an invalid type throws instead of returning false.
        var caracterTipo = CaracterTipo(tipo);
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // Guards in the SQL decide the outcome. Example with umbralConfirmable 3: a CONFIRMABLE
        // row with 2 failed confirmations is not abandoned (false), and with 3 it is. With
        // umbralConfirmable 0, a CONFIRMABLE row is never abandoned. Other open states are
        // abandoned regardless of the threshold. A note that trims to empty matches no row.
        cmd.CommandText = SqlAbandonar;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        AgregarAhoraUtc(cmd);
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = caracterTipo });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });
        // The note is cut to 400 characters, the parameter's size, before the SQL's blank check
        // runs on it.
        cmd.Parameters.Add(new SqlParameter("@nota", SqlDbType.NVarChar, 400)
            { Value = Recortar(nota, 400) });
        // Compared against intentos_confirmacion_fallidos, the counter that
        // RegistrarIntentoConfirmacionFallidoAsync increments.
        cmd.Parameters.Add(new SqlParameter("@umbral", SqlDbType.Int) { Value = umbralConfirmable });
        cmd.Parameters.Add(new SqlParameter("@aplicacion", SqlDbType.VarChar, 40)
            { Value = "cfdi" });
        cmd.Parameters.Add(new SqlParameter("@version", SqlDbType.VarChar, 40)
            { Value = InfoAplicacion.Version });

        // False covers every rejection reason alike: missing row, closed row, threshold not
        // reached, or a blank note.
        var filas = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return filas > 0;
    }

    /// <inheritdoc />
    public async Task RegistrarIntentoConfirmacionFallidoAsync(
        TipoComprobante tipo, int folio, CancellationToken ct = default)
    {
        // The type check runs before the connection is opened, as in the other key-based methods.
        var caracterTipo = CaracterTipo(tipo);
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // Increments regardless of state and changes nothing else but actualizado. Example: after
        // three calls on a CONFIRMABLE row the counter is 3, enough for an abandonment with umbral
        // 3. A missing key simply updates nothing.
        cmd.CommandText = SqlIncrementarIntentoConfirmacionFallido;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        AgregarAhoraUtc(cmd);
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = caracterTipo });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });

        // The affected-row count is discarded, so the caller cannot tell whether the key existed.
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> RegistrarSolicitudRechazadaAsync(TipoComprobante tipo, int folio,
        EstadoSeguimientoCancelacion? estadoPrevio, string mensaje, CancellationToken ct = default)
    {
        var caracterTipo = CaracterTipo(tipo);
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // Only rows still in SOLICITADA are affected. The row goes back to estado_previo, or stays
        // SOLICITADA when none is given. Clearing both dates makes the pending list sort it among
        // the rows without a deadline, at the end. The consultation counters are left as they
        // were.
        cmd.CommandText = SqlRegistrarSolicitudRechazada;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        AgregarAhoraUtc(cmd);
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = caracterTipo });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });
        // Converted with the same text mapping used for the estado column, so the restored state
        // matches what the other commands write.
        cmd.Parameters.Add(new SqlParameter("@estado_previo", SqlDbType.VarChar, 20)
            { Value = (object?)(estadoPrevio is null ? null : MapeoEstadoSeguimiento.ATexto(estadoPrevio.Value)) ?? DBNull.Value });
        // A null message becomes an empty string, so ultimo_error is set to a non-null value
        // whenever a row is affected.
        cmd.Parameters.Add(new SqlParameter("@mensaje", SqlDbType.NVarChar, 400)
            { Value = Recortar(mensaje, 400) ?? string.Empty });

        // False means the row was missing or had already left SOLICITADA, for example because a
        // consultation moved it forward.
        var filas = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return filas > 0;
    }

    /// <inheritdoc />
    public async Task RegistrarEventoAsync(
        TipoComprobante tipo, int folio, string evento,
        EstadoSeguimientoCancelacion? anterior, EstadoSeguimientoCancelacion? nuevo,
        string? satEstado, int? usuario, string? detalle, CancellationToken ct = default)
    {
        // A blank event name throws ArgumentException before any database work.
        ArgumentException.ThrowIfNullOrWhiteSpace(evento);
        var caracterTipo = CaracterTipo(tipo);
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // Plain INSERT with no deduplication: every call adds one log row, even when it repeats
        // the previous event.
        cmd.CommandText = SqlInsertarEvento;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        AgregarAhoraUtc(cmd);
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = caracterTipo });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });
        cmd.Parameters.Add(new SqlParameter("@evento", SqlDbType.VarChar, 20) { Value = evento });
        // Previous and new states use the same text mapping as the tracking table, so log rows and
        // tracking rows can be compared directly.
        cmd.Parameters.Add(new SqlParameter("@anterior", SqlDbType.VarChar, 20)
            { Value = (object?)(anterior is null ? null : MapeoEstadoSeguimiento.ATexto(anterior.Value)) ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@nuevo", SqlDbType.VarChar, 20)
            { Value = (object?)(nuevo is null ? null : MapeoEstadoSeguimiento.ATexto(nuevo.Value)) ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@sat_estado", SqlDbType.VarChar, 20)
            { Value = (object?)satEstado ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@usuario", SqlDbType.Int)
            { Value = (object?)usuario ?? DBNull.Value });
        // The detail is cut to 500 characters. A null detail is stored as NULL.
        cmd.Parameters.Add(new SqlParameter("@detalle", SqlDbType.NVarChar, 500)
            { Value = (object?)Recortar(detalle, 500) ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@aplicacion", SqlDbType.VarChar, 40)
            { Value = "cfdi" });
        cmd.Parameters.Add(new SqlParameter("@version", SqlDbType.VarChar, 40)
            { Value = InfoAplicacion.Version });

        // The affected-row count is not checked. Failures surface only as exceptions from the
        // command.
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static string CaracterTipo(TipoComprobante tipo)
    {
        // La bitácora de seguimiento de cancelaciones solo cubre Factura,
        // Pago y Documento (F/P/E); el Traslado se rechaza.
        if (tipo == TipoComprobante.Traslado)
        {
            // Every key-based method calls this first, so a Traslado never reaches a connection or
            // a query.
            throw new ArgumentOutOfRangeException(
                nameof(tipo), tipo,
                "La bitácora de seguimiento de cancelaciones solo cubre Factura, Pago y Documento (F/P/E); Traslado queda fuera.");
        }
        // The resulting single character is the value sent as the @tipo Char(1) key.
        return MapeoTipoLedger.ACaracter(tipo);
    }

    /// <summary>
    /// One instant per command, taken from the application's clock rather than the server's, so
    /// every column stamped in the same statement shares exactly the same value.
    /// </summary>
    private static void AgregarAhoraUtc(SqlCommand cmd)
    {
        cmd.Parameters.Add(new SqlParameter("@ahora_utc", SqlDbType.DateTime2)
            { Value = DateTime.UtcNow });
    }

    /// <summary>
    /// Returns null for a null answer, which the SQL's COALESCE then treats as "keep the stored
    /// value".
    /// </summary>
    private static string? TextoEstadoSat(EstadoSatCfdi? sat)
    {
        return sat is null ? null : MapeoEstadoSat.ATexto(sat.Estado);
    }

    /// <summary>
    /// The four accepted texts are exactly the labels produced by the upsert batch's final SELECT.
    /// Any other text throws instead of being misreported.
    /// </summary>
    private static ResultadoUpsertSeguimiento MapearResultadoUpsert(string texto)
    {
        return texto switch
        {
            "ALTA" => ResultadoUpsertSeguimiento.AltaNueva,
            "REABIERTA" => ResultadoUpsertSeguimiento.Reabierta,
            "ACTUALIZADA" => ResultadoUpsertSeguimiento.Actualizada,
            "SIN_CAMBIO" => ResultadoUpsertSeguimiento.SinCambio,
            _ => throw new ArgumentOutOfRangeException(nameof(texto), texto,
                "Resultado de upsert de seguimiento desconocido."),
        };
    }

    /// <summary>
    /// Recorta a <paramref name="maximo"/> caracteres; un valor nulo se
    /// devuelve nulo.
    /// </summary>
    private static string? Recortar(string? valor, int maximo)
    {
        // Null passes through, so callers choose between NULL and an empty string themselves.
        if (valor is null)
        {
            return null;
        }
        // Values that already fit are returned unchanged.
        if (valor.Length <= maximo)
        {
            return valor;
        }
        // Example: "abcdef" with maximo 4 becomes "abcd".
        return valor[..maximo];
    }

    /// <summary>
    /// Columns are found by name with GetOrdinal, so their order in the SELECT does not matter, but
    /// every name read here must be present. Both row SELECTs list the same 27 columns.
    /// </summary>
    private static SeguimientoCancelacion MapearFila(IDataRecord fila)
    {
        // The type, estado and origen columns are read without a null check and mapped back
        // through the same text mappings used when writing.
        var tipo = MapeoTipoLedger.DesdeCaracter(fila.GetString(fila.GetOrdinal("tipo")));
        var folio = fila.GetInt32(fila.GetOrdinal("folio"));
        var uuid = LeerStringNulo(fila, "uuid");
        var rfcEmisor = LeerStringNulo(fila, "rfc_emisor");
        var rfcReceptor = LeerStringNulo(fila, "rfc_receptor");
        var total = LeerDecimalNulo(fila, "total");
        var estado = MapeoEstadoSeguimiento.DesdeTexto(fila.GetString(fila.GetOrdinal("estado")));
        var origen = MapeoOrigenSeguimiento.DesdeTexto(fila.GetString(fila.GetOrdinal("origen")));
        var motivo = LeerStringNulo(fila, "motivo");
        var folioSustituto = LeerStringNulo(fila, "folio_sustituto");
        var usuarioSolicito = LeerIntNulo(fila, "usuario_solicito");
        var solicitadaUtc = LeerFechaNula(fila, "solicitada_utc");
        var plazoLimiteUtc = LeerFechaNula(fila, "plazo_limite_utc");
        var satEstado = LeerStringNulo(fila, "sat_estado");
        var satEstatusCancelacion = LeerStringNulo(fila, "sat_estatus_cancelacion");
        var satEsCancelable = LeerStringNulo(fila, "sat_es_cancelable");
        var satCodigoEstatus = LeerStringNulo(fila, "sat_codigo_estatus");
        var ultimaConsultaUtc = LeerFechaNula(fila, "ultima_consulta_utc");
        // The counters and acuse_persistido are read without a null check. A NULL in any of them
        // would make the read throw.
        var consultas = fila.GetInt32(fila.GetOrdinal("consultas"));
        var consultasFallidas = fila.GetInt32(fila.GetOrdinal("consultas_fallidas"));
        var confirmadaUtc = LeerFechaNula(fila, "confirmada_utc");
        var usuarioConfirmo = LeerIntNulo(fila, "usuario_confirmo");
        var acusePersistido = fila.GetBoolean(fila.GetOrdinal("acuse_persistido"));
        var nota = LeerStringNulo(fila, "nota");
        var intentosConfirmacionFallidos = fila.GetInt32(fila.GetOrdinal("intentos_confirmacion_fallidos"));
        var ultimoError = LeerStringNulo(fila, "ultimo_error");
        var ultimoErrorUtc = LeerFechaNula(fila, "ultimo_error_utc");

        // The constructor is positional, so the argument order here must follow the record's
        // parameter order exactly.
        return new SeguimientoCancelacion(
            tipo, folio, uuid, rfcEmisor, rfcReceptor, total, estado, origen,
            motivo, folioSustituto, usuarioSolicito, solicitadaUtc, plazoLimiteUtc,
            satEstado, satEstatusCancelacion, satEsCancelable, satCodigoEstatus,
            ultimaConsultaUtc, consultas, consultasFallidas,
            confirmadaUtc, usuarioConfirmo, acusePersistido, nota,
            intentosConfirmacionFallidos, ultimoError, ultimoErrorUtc);
    }

    /// <summary>
    /// The null-aware helpers look up the column once and return null for DBNull instead of
    /// throwing.
    /// </summary>
    private static string? LeerStringNulo(IDataRecord fila, string columna)
    {
        var indice = fila.GetOrdinal(columna);
        return fila.IsDBNull(indice) ? null : fila.GetString(indice);
    }

    private static int? LeerIntNulo(IDataRecord fila, string columna)
    {
        var indice = fila.GetOrdinal(columna);
        return fila.IsDBNull(indice) ? null : fila.GetInt32(indice);
    }

    private static decimal? LeerDecimalNulo(IDataRecord fila, string columna)
    {
        var indice = fila.GetOrdinal(columna);
        return fila.IsDBNull(indice) ? null : fila.GetDecimal(indice);
    }

    /// <summary>
    /// DateTime2 values come back with an unspecified Kind. They were written from DateTime.UtcNow,
    /// so tagging them as UTC restores their meaning without shifting the time.
    /// </summary>
    private static DateTime? LeerFechaNula(IDataRecord fila, string columna)
    {
        var indice = fila.GetOrdinal(columna);
        return fila.IsDBNull(indice)
            ? null
            : DateTime.SpecifyKind(fila.GetDateTime(indice), DateTimeKind.Utc);
    }
}
