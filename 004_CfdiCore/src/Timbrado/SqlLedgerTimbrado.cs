/*
 * Implements the folio-claim ledger on SQL Server by calling the CFDI_Ledger_* stored procedures,
 * and opens a fresh tenant connection for each operation. Claiming, releasing and saving the
 * pre-stamp first send the fullest parameter set. When SQL Server rejects a parameter the
 * installed procedure lacks (error 8144), they log an outdated-schema message and retry with fewer
 * parameters. Static builders make the parameter arrays, so the sets can be checked without a
 * server. Private overloads run the command and turn output parameters or reader rows into model
 * records. The only shared state is read-only: the options, the owner string and the in-flight
 * window seconds worked out once in the constructor.
 */
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Pac;

namespace Cfdi.Core.Timbrado;

/// <summary>
/// Ledger sobre SQL Server con almacenamiento atómico (UPDATE condicional).
/// No usa sp_getapplock: los SP CFDI_Ledger_* deben estar instalados.
/// </summary>
public sealed class SqlLedgerTimbrado : ILedgerTimbrado
{
    /// <summary>
    /// Connection source; each operation opens its own connection and disposes of it through await
    /// using before returning.
    /// </summary>
    private readonly IConexionTenant _conexion;
    /// <summary>
    /// Supplies TimeoutSegundos, which every command in this class uses as its CommandTimeout.
    /// </summary>
    private readonly OpcionesBaseDatos _opcionesBd;
    private readonly OpcionesLedger _opcionesLedger;
    /// <summary>
    /// Optional; every logging call goes through ?., so with no logger the outdated-schema
    /// fallbacks still run, just silently.
    /// </summary>
    private readonly ILogger<SqlLedgerTimbrado>? _log;
    private readonly int _ventanaVueloSeg;

    /// SqlException.Number cuando un SP recibe mas parametros de los que acepta
    /// ("Error de sintaxis en la lista de parametros de la instruccion EXEC"). Es el
    /// sintoma exacto de un esquema desfasado (p.ej. @rfc_emisor instalado antes del
    /// parche de esa migaja). Se detecta por NUMERO, no por mensaje: el mensaje en ingles
    /// difiere del de espanol y el numero es la misma constante en toda version de SQL
    /// Server.
    internal const int ErrorSqlDemasiadosParametros = 8144;

    /// <summary>
    /// The connection and both option wrappers are required and throw ArgumentNullException when
    /// null. The logger and PAC options may be omitted; missing PAC options reach
    /// VentanaEnvioEnVuelo.Segundos as null.
    /// </summary>
    public SqlLedgerTimbrado(
        IConexionTenant conexion,
        IOptions<OpcionesBaseDatos> opcionesBd,
        IOptions<OpcionesLedger> opcionesLedger,
        ILogger<SqlLedgerTimbrado>? log = null,
        IOptions<OpcionesPacEdicom>? opcionesPac = null)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opcionesBd);
        ArgumentNullException.ThrowIfNull(opcionesLedger);
        _conexion = conexion;
        _opcionesBd = opcionesBd.Value;
        _opcionesLedger = opcionesLedger.Value;
        _log = log;
        _ventanaVueloSeg = VentanaEnvioEnVuelo.Segundos(opcionesPac?.Value);
    }

    /// <summary>
    /// Filter for every fallback catch in this class; any other SqlException number, such as a
    /// timeout or a deadlock, passes through untouched.
    /// </summary>
    internal static bool EsParametroDeMas(int numero) => numero == ErrorSqlDemasiadosParametros;

    /// <summary>
    /// Identidad del proceso que reclama un folio: '{MachineName}/{ProcessId}'.
    /// </summary>
    private static readonly string _duenio = $"{Environment.MachineName}/{Environment.ProcessId}";

    /// <summary>
    /// Los parametros del CALL a CFDI_Ledger_Reclamar. Funcion pura sobre los argumentos:
    /// extraida de ReclamarAsync para poder probar, sin SQL Server, que el conjunto que se
    /// construye es el que el SP instalado espera.
    ///
    /// Dos listas aceptan modos degradados y solo en la direccion de AGREGAR
    /// funcionalidad, nunca de cambiar lo ya hecho:
    ///
    /// - conVentana agrega la ventana en vuelo. El SP instalado en un cliente
    ///   que no la conoce rechaza el parametro, lo cual se detecta SIEMPRE: reclamar es
    ///   imprescindible para emitir, y no hay nada que perder por un intento.
    ///
    /// - conMarcaEnvio agrega la migaja de envio del viaje parcial.
    ///   Su ausencia NO es siempre un error: la columna y el parametro son opcionales en el
    ///   SP instalado, y un cliente desplegado desde antes de ese arreglo no los tiene. Por
    ///   eso el llamador la omite SOLO al recibir EsParametroDeMas.
    /// </summary>
    internal static SqlParameter[] ConstruirParametrosReclamo(
        TipoComprobante tipo, int folio, string? rfcEmisor, int leaseSegundos,
        string duenio, string aplicacion, string version,
        bool conMarcaEnvio, bool conVentana = false, int ventanaSeg = 0)
    {
        // The seven inputs are always sent; a null rfcEmisor becomes DBNull and the comprobante
        // type is sent as the single character from MapeoTipoLedger.ACaracter.
        var ps = new List<SqlParameter>
        {
            new("@tipo", SqlDbType.Char, 1) { Value = MapeoTipoLedger.ACaracter(tipo) },
            new("@folio", SqlDbType.Int) { Value = folio },
            new("@rfc_emisor", SqlDbType.VarChar, 13) { Value = rfcEmisor ?? (object)DBNull.Value },
            new("@lease_seg", SqlDbType.Int) { Value = leaseSegundos },
            new("@duenio", SqlDbType.VarChar, 160) { Value = duenio },
            new("@aplicacion", SqlDbType.VarChar, 40) { Value = aplicacion },
            new("@version", SqlDbType.VarChar, 40) { Value = version },
        };
        // Sent only when the caller asks for it, so an older procedure without this parameter can
        // be called by passing false.
        if (conMarcaEnvio)
            // Declara que este proceso registra la migaja de envio.
            ps.Add(new SqlParameter("@soporta_marca_envio", SqlDbType.Bit) { Value = true });
        // The three outputs are always present, because the private ReclamarAsync looks each one
        // up with Single and would throw if any were missing.
        ps.Add(new SqlParameter("@resultado", SqlDbType.VarChar, 20) { Direction = ParameterDirection.Output });
        ps.Add(new SqlParameter("@uuid", SqlDbType.VarChar, 50) { Direction = ParameterDirection.Output });
        ps.Add(new SqlParameter("@intento_out", SqlDbType.Int) { Direction = ParameterDirection.Output });
        // The window adds one input and two outputs. With both flags true the array holds 7 + 1 +
        // 3 + 3 = 14 parameters; with both false it holds 10.
        if (conVentana)
        {
            ps.Add(new SqlParameter("@ventana_vuelo_seg", SqlDbType.Int) { Value = ventanaSeg });
            ps.Add(new SqlParameter("@vencido_out", SqlDbType.Bit) { Direction = ParameterDirection.Output });
            ps.Add(new SqlParameter("@segundos_restantes", SqlDbType.Int) { Direction = ParameterDirection.Output });
        }
        return ps.ToArray();
    }

    /// <summary>
    /// Tries three parameter sets in order: window plus send mark, then the send mark alone, then
    /// neither. Each attempt opens a new connection and moves down only on error 8144. The third
    /// call has no catch, so any failure it raises reaches the caller.
    /// </summary>
    public async Task<ResultadoReclamo> ReclamarAsync(
        TipoComprobante tipo,
        int folio,
        string? rfcEmisor,
        CancellationToken ct = default)
    {
        // First attempt: full parameter set, for a fully updated schema.
        try
        {
            return await ReclamarAsync(tipo, folio, rfcEmisor, conMarcaEnvio: true, conVentana: true, ct).ConfigureAwait(false);
        }
        catch (SqlException ex) when (EsParametroDeMas(ex.Number))
        {
            // El SP instalado no conoce la ventana en vuelo: se reintenta sin ella.
            _log?.LogError(ex,
                "ESQUEMA DESFASADO: CFDI_Ledger_Reclamar no acepta @ventana_vuelo_seg; se reclama sin re-reclamo al vencer. Corra setup_completo.sql");
        }
        // Second attempt drops only the window; reached only after the first attempt was rejected
        // with 8144.
        try
        {
            return await ReclamarAsync(tipo, folio, rfcEmisor, conMarcaEnvio: true, conVentana: false, ct).ConfigureAwait(false);
        }
        catch (SqlException ex) when (EsParametroDeMas(ex.Number))
        {
            _log?.LogError(ex,
                "ESQUEMA DESFASADO en este cliente: CFDI_Ledger_Reclamar no acepta @soporta_marca_envio. Se reclama el folio {Tipo} {Folio} en modo degradado (sin migaja de envio). Corra setup_completo.sql contra este cliente: mientras tanto su ledger no registra la migaja de envio.",
                MapeoTipoLedger.ACaracter(tipo), folio);
        }
        // Last resort: minimal parameter set, the claim without send mark or window.
        return await ReclamarAsync(tipo, folio, rfcEmisor, conMarcaEnvio: false, conVentana: false, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one claim with the chosen parameter set and maps the procedure's outputs into a
    /// ResultadoReclamo.
    /// </summary>
    private async Task<ResultadoReclamo> ReclamarAsync(
        TipoComprobante tipo,
        int folio,
        string? rfcEmisor,
        bool conMarcaEnvio,
        bool conVentana,
        CancellationToken ct)
    {
        // The connection and command are disposed when the method leaves, also when
        // ExecuteNonQueryAsync throws; this is what lets the public overload retry on a clean
        // connection.
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "CFDI_Ledger_Reclamar";
        cmd.CommandTimeout = _opcionesBd.TimeoutSegundos;

        // Lease, owner, application data and window all come from fields or static data; only
        // type, folio and emitter vary per call.
        cmd.Parameters.AddRange(ConstruirParametrosReclamo(
            tipo, folio, rfcEmisor, _opcionesLedger.LeaseSegundos,
            _duenio, InfoAplicacion.Aplicacion, InfoAplicacion.Version,
            conMarcaEnvio, conVentana, _ventanaVueloSeg));
        // Outputs are found by name in the command's own collection; Single works because the
        // builder adds each name exactly once.
        var pResultado = cmd.Parameters.Cast<SqlParameter>().Single(p => p.ParameterName == "@resultado");
        var pUuid = cmd.Parameters.Cast<SqlParameter>().Single(p => p.ParameterName == "@uuid");
        var pIntento = cmd.Parameters.Cast<SqlParameter>().Single(p => p.ParameterName == "@intento_out");

        // Output parameter values can be read only after the execution completes.
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // The as string cast yields null for DBNull, and null falls into the discard arm below.
        var estadoTxt = pResultado.Value as string;
        // The match is exact and case-sensitive: "EN_PROCESO" maps to EnProceso, while
        // "reclamado", an empty string or a NULL all map to Revision.
        var estado = estadoTxt switch
        {
            "RECLAMADO" => EstadoReclamo.Reclamado,
            "YA_TIMBRADO" => EstadoReclamo.YaTimbrado,
            "EN_PROCESO" => EstadoReclamo.EnProceso,
            "CANCELADO" => EstadoReclamo.Cancelado,
            _ => EstadoReclamo.Revision,
        };
        var uuid = pUuid.Value as string;
        // DBNull or any non-int value gives null, so the caller can tell "no attempt number" apart
        // from zero.
        int? intento = pIntento.Value is int i ? i : null;

        // Read only when the window was sent; otherwise pVencido stays null.
        var pVencido = conVentana
            ? cmd.Parameters.Cast<SqlParameter>()
                .SingleOrDefault(p => p.ParameterName == "@vencido_out")?.Value
            : null;
        // A NULL or missing flag counts as not expired.
        bool vencidoEnProceso = pVencido is bool vb && vb;
        // With the window, a NULL output gives null; without the window the value is always null,
        // whatever the procedure did.
        int? segundosRestantes = conVentana
            ? cmd.Parameters.Cast<SqlParameter>()
                .Single(p => p.ParameterName == "@segundos_restantes").Value is int srv
                ? srv
                : (int?)null
            : null;

        // An empty UUID string is turned into null, so callers test for a single "no UUID" value.
        return new ResultadoReclamo(estado, uuid is { Length: > 0 } ? uuid : null, intento, vencidoEnProceso, segundosRestantes);
    }

    /// <summary>
    /// The returned value is the conflict flag, not a success flag: true means the procedure
    /// reported a conflict, and false also covers a NULL output.
    /// </summary>
    public async Task<bool> MarcarTimbradoAsync(
        TipoComprobante tipo,
        int folio,
        string uuid,
        CancellationToken ct = default)
    {
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "CFDI_Ledger_MarcarTimbrado";
        cmd.CommandTimeout = _opcionesBd.TimeoutSegundos;

        // Type and folio pick the ledger row; the UUID is the value the procedure records.
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = MapeoTipoLedger.ACaracter(tipo) });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });
        cmd.Parameters.Add(new SqlParameter("@uuid", SqlDbType.VarChar, 50) { Value = uuid });
        // Output-only; its value is read once the execution returns.
        var pConflicto = new SqlParameter("@conflicto", SqlDbType.Bit) { Direction = ParameterDirection.Output };
        cmd.Parameters.Add(pConflicto);

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // A NULL output counts as no conflict.
        bool conflicto = pConflicto.Value is bool b && b;
        // Conflicto => UUID distinto ya registrado; nunca sobrescribir.
        return conflicto;
    }

    /// <summary>
    /// Records the send mark for a folio and returns true only when the procedure reports at least
    /// one affected row. This call has no outdated-schema fallback, so error 8144 reaches the
    /// caller.
    /// </summary>
    public async Task<bool> MarcarEnvioAsync(
        TipoComprobante tipo,
        int folio,
        int? intento,
        CancellationToken ct = default)
    {
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "CFDI_Ledger_MarcarEnvio";
        cmd.CommandTimeout = _opcionesBd.TimeoutSegundos;

        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = MapeoTipoLedger.ACaracter(tipo) });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });
        // A null attempt number goes as DBNull.
        cmd.Parameters.Add(new SqlParameter("@intento", SqlDbType.Int) { Value = (object?)intento ?? DBNull.Value });
        var pFilas = new SqlParameter("@filas", SqlDbType.Int) { Direction = ParameterDirection.Output };
        cmd.Parameters.Add(pFilas);

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // DBNull or 0 both give false.
        return pFilas.Value is int n && n > 0;
    }

    /// <summary>
    /// Los parametros del CALL a CFDI_Ledger_Liberar. Funcion pura sobre los
    /// argumentos, como ConstruirParametrosReclamo: extraida para poder probar, sin
    /// SQL Server, exactamente el conjunto que recibio el SP instalado.
    ///
    /// @filas solo se pide cuando el llamador quiere saber si el UPDATE movio la fila.
    /// Contra un cliente sin ese parametro se libera SIN pedirlo.
    /// </summary>
    internal static SqlParameter[] ConstruirParametrosLiberar(
        TipoComprobante tipo,
        int folio,
        string motivo,
        int? intento,
        bool conFilas)
    {
        // The reason is cut to 400 characters to fit the column size, and a null reason becomes an
        // empty string through Recortar.
        var ps = new List<SqlParameter>
        {
            new("@tipo", SqlDbType.Char, 1) { Value = MapeoTipoLedger.ACaracter(tipo) },
            new("@folio", SqlDbType.Int) { Value = folio },
            new("@motivo", SqlDbType.VarChar, 400) { Value = Recortar(motivo, 400) },
            // null => sin guarda de intento
            new("@intento", SqlDbType.Int) { Value = (object?)intento ?? DBNull.Value },
        };
        // Added only when the caller needs to know whether the row moved; the private LiberarAsync
        // reads it only under the same flag.
        if (conFilas)
            ps.Add(new SqlParameter("@filas", SqlDbType.Int) { Direction = ParameterDirection.Output });
        return ps.ToArray();
    }

    public async Task<bool> LiberarAsync(
        TipoComprobante tipo,
        int folio,
        string motivo,
        int? intento = null,
        CancellationToken ct = default)
    {
        try
        {
            // First attempt asks for @filas.
            return await LiberarAsync(tipo, folio, motivo, intento, conFilas: true, ct).ConfigureAwait(false);
        }
        catch (SqlException ex) when (EsParametroDeMas(ex.Number))
        {
            // Un cliente no actualizado no conoce @filas y el SP rechaza el parametro.
            // No debe impedir liberar el folio: se libera igual, solo sin saber si movio la fila.
            _log?.LogWarning(ex,
                "ESQUEMA DESFASADO en este cliente: CFDI_Ledger_Liberar no acepta @filas todavia. Se libera el folio {Tipo} {Folio} sin saber si el UPDATE movio la fila. Corra setup_completo.sql contra este cliente.",
                MapeoTipoLedger.ACaracter(tipo), folio);
            // Second release without @filas; an exception here is not caught and reaches the
            // caller.
            await LiberarAsync(tipo, folio, motivo, intento, conFilas: false, ct).ConfigureAwait(false);
            return false;
        }
    }

    private async Task<bool> LiberarAsync(
        TipoComprobante tipo,
        int folio,
        string motivo,
        int? intento,
        bool conFilas,
        CancellationToken ct)
    {
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "CFDI_Ledger_Liberar";
        cmd.CommandTimeout = _opcionesBd.TimeoutSegundos;

        // The parameter array comes from ConstruirParametrosLiberar, so this command sends exactly
        // the set that builder produces.
        cmd.Parameters.AddRange(ConstruirParametrosLiberar(tipo, folio, motivo, intento, conFilas));

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        bool liberado;
        // Without @filas nothing is read back, so the result is fixed at false.
        if (conFilas)
        {
            // Looked up by name; present here because conFilas also controlled its creation in the
            // builder.
            var pFilas = cmd.Parameters["@filas"];
            // Example: @filas = 1 gives true; 0 or DBNull gives false.
            liberado = pFilas.Value is int fl && fl > 0;
        }
        else
            liberado = false;
        return liberado;
    }

    public Task MarcarCancelSolicitadoAsync(TipoComprobante tipo, int folio, CancellationToken ct = default)
        => EjecutarSpAsync("CFDI_Ledger_MarcarCancelSolicitado", tipo, folio, ct);

    public Task MarcarCanceladoAsync(TipoComprobante tipo, int folio, CancellationToken ct = default)
        => EjecutarSpAsync("CFDI_Ledger_MarcarCancelado", tipo, folio, ct);

    /// <summary>
    /// The reason is cut to 400 characters before it is sent as an extra parameter.
    /// </summary>
    public Task MarcarRevisionAsync(TipoComprobante tipo, int folio, string motivo, CancellationToken ct = default)
        => EjecutarSpAsync("CFDI_Ledger_MarcarRevision", tipo, folio, ct, ("@motivo", SqlDbType.VarChar, 400, Recortar(motivo, 400)));

    public async Task<bool> ResolverAsync(
        TipoComprobante tipo,
        int folio,
        ResolucionRevision destino,
        string? uuid,
        string? motivo,
        bool permitirEnProceso = false,
        CancellationToken ct = default)
    {
        // A blank or whitespace UUID counts as missing; for the FALLIDO destination the UUID may
        // be null.
        if (destino == ResolucionRevision.Timbrado && string.IsNullOrWhiteSpace(uuid))
            throw new ArgumentException("Resolver a TIMBRADO exige el UUID confirmado en el SAT.", nameof(uuid));

        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "CFDI_Ledger_Resolver";
        cmd.CommandTimeout = _opcionesBd.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = MapeoTipoLedger.ACaracter(tipo) });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });
        // Any value other than Timbrado is sent as "FALLIDO".
        cmd.Parameters.Add(new SqlParameter("@destino", SqlDbType.VarChar, 20) { Value = destino == ResolucionRevision.Timbrado ? "TIMBRADO" : "FALLIDO" });
        // A null UUID goes as DBNull, but a null reason goes as an empty string because Recortar
        // never returns null.
        cmd.Parameters.Add(new SqlParameter("@uuid", SqlDbType.VarChar, 50) { Value = (object?)uuid ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@motivo", SqlDbType.VarChar, 400) { Value = Recortar(motivo, 400) });
        var pFilas = new SqlParameter("@filas", SqlDbType.Int) { Direction = ParameterDirection.Output };
        cmd.Parameters.Add(pFilas);
        // Sent only when true, so otherwise the procedure falls back on its own default for this
        // parameter.
        if (permitirEnProceso)
            cmd.Parameters.Add(new SqlParameter("@permitir_en_proceso", SqlDbType.Bit) { Value = true });
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return pFilas.Value is int n && n > 0;
    }

    /// <summary>
    /// An async iterator: the connection and reader stay open while the caller enumerates, and
    /// close when enumeration ends or is disposed. EnumeratorCancellation also routes a token given
    /// through WithCancellation into ct.
    /// </summary>
    public async IAsyncEnumerable<EntradaLedgerVencida> ListarVencidosAsync(
        bool incluirRevision = false,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "CFDI_Ledger_ListarVencidos";
        cmd.CommandTimeout = _opcionesBd.TimeoutSegundos;
        // Sent only when true, as with @permitir_en_proceso in ResolverAsync.
        if (incluirRevision)
            cmd.Parameters.Add(new SqlParameter("@incluir_revision", SqlDbType.Bit) { Value = true });
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Column 0 holds the type character, mapped back to the enum with DesdeCaracter.
            var t = MapeoTipoLedger.DesdeCaracter(reader.GetString(0));
            var folio = reader.GetInt32(1);
            // The emitter RFC may be NULL.
            var rfcEmisor = reader.IsDBNull(2) ? null : reader.GetString(2);
            // FieldCount checks let shorter result sets through; with five columns, for example,
            // intento and estado come back null instead of throwing.
            var duenioEst = reader.FieldCount > 3 && !reader.IsDBNull(3) ? reader.GetString(3) : null;
            // SpecifyKind only marks the stored value as UTC; it does not shift the time.
            DateTime? envioIniciado = reader.FieldCount > 4 && !reader.IsDBNull(4) ? DateTime.SpecifyKind(reader.GetDateTime(4), DateTimeKind.Utc) : null;
            int? intento = reader.FieldCount > 5 && !reader.IsDBNull(5) ? reader.GetInt32(5) : null;
            var estado = reader.FieldCount > 6 && !reader.IsDBNull(6) ? reader.GetString(6) : null;
            // The record carries the optional columns as null when the result set does not include
            // them.
            yield return new EntradaLedgerVencida(t, folio, rfcEmisor!, duenioEst, envioIniciado, intento, estado);
        }
    }

    /// <summary>
    /// Los parametros del CALL a CFDI_Ledger_GuardarPreTimbre. Funcion pura sobre los
    /// argumentos, como ConstruirParametrosReclamo: extraida para poder probar, sin SQL
    /// Server, exactamente el conjunto que se envia.
    ///
    /// conRfcEmisor existe por la misma razon que conMarcaEnvio en ConstruirParametrosReclamo:
    /// el SP del pre-timbre es anterior a la migaja de emisor, y su ausencia NO es un error
    /// mientras la columna y el parametro sean opcionales.
    /// </summary>
    internal static SqlParameter[] ConstruirParametrosGuardarPreTimbre(
        TipoComprobante tipo, int folio, byte[] xml, string? rfcEmisor, bool conRfcEmisor)
    {
        // Size -1 makes @xml a varbinary(max), so the XML size is not limited by the declared
        // parameter length.
        var ps = new List<SqlParameter>
        {
            new("@tipo", SqlDbType.Char, 1) { Value = MapeoTipoLedger.ACaracter(tipo) },
            new("@folio", SqlDbType.Int) { Value = folio },
            new("@xml", SqlDbType.VarBinary, -1) { Value = xml },
        };
        // Added only when the caller asks for it, so a procedure without @rfc_emisor can still be
        // called.
        if (conRfcEmisor)
            ps.Add(new SqlParameter("@rfc_emisor", SqlDbType.VarChar, 13) { Value = rfcEmisor ?? (object)DBNull.Value });
        return ps.ToArray();
    }

    public async Task GuardarPreTimbreAsync(
        TipoComprobante tipo, int folio, byte[] xml, string? rfcEmisor,
        CancellationToken ct = default)
    {
        // Checked before any connection opens, so a null XML never reaches the procedure.
        ArgumentNullException.ThrowIfNull(xml);
        try
        {
            await GuardarPreTimbreAsync(tipo, folio, xml, rfcEmisor, conRfcEmisor: true, ct).ConfigureAwait(false);
        }
        catch (SqlException ex) when (EsParametroDeMas(ex.Number))
        {
            // El cliente no fue actualizado con el SP que recibe el emisor. Se guarda igual,
            // sin emisor: la fila sirve para reconciliar. Se advierte para que no pase
            // desapercibido.
            _log?.LogWarning(ex,
                "ESQUEMA DESFASADO en este cliente: CFDI_Ledger_GuardarPreTimbre no acepta @rfc_emisor todavia. Se guarda el pre-timbre del folio {Tipo} {Folio} SIN RFC emisor. La fila sirve igual para reconciliar; corra setup_completo.sql contra este cliente para alinear el esquema.",
                MapeoTipoLedger.ACaracter(tipo), folio);
            // Second save without the RFC; errors here reach the caller.
            await GuardarPreTimbreAsync(tipo, folio, xml, rfcEmisor, conRfcEmisor: false, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Internal overload that lets a caller pick the parameter set directly without the fallback.
    /// </summary>
    internal async Task GuardarPreTimbreAsync(
        TipoComprobante tipo, int folio, byte[] xml, string? rfcEmisor,
        bool conRfcEmisor, CancellationToken ct)
    {
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "CFDI_Ledger_GuardarPreTimbre";
        cmd.CommandTimeout = _opcionesBd.TimeoutSegundos;
        cmd.Parameters.AddRange(ConstruirParametrosGuardarPreTimbre(tipo, folio, xml, rfcEmisor, conRfcEmisor));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the procedure returns no row or a NULL in the first column; otherwise it
    /// returns the stored bytes and their creation time.
    /// </summary>
    public async Task<PreTimbreGuardado?> LeerPreTimbreAsync(TipoComprobante tipo, int folio, CancellationToken ct = default)
    {
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "CFDI_Ledger_LeerPreTimbre";
        cmd.CommandTimeout = _opcionesBd.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = MapeoTipoLedger.ACaracter(tipo) });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });
        await using var rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await rd.ReadAsync(ct).ConfigureAwait(false))
            return null;
        // IS NULL desde el SP: no hubo pre-timbre.
        if (await rd.IsDBNullAsync(0, ct).ConfigureAwait(false))
            return null;
        // The cast expects the first column to be binary.
        var xml = (byte[])rd.GetValue(0);
        // DateTime.MinValue stands in when the result set has no second column or that column is
        // NULL.
        var creado = DateTime.MinValue;
        if (rd.FieldCount > 1 && !await rd.IsDBNullAsync(1, ct).ConfigureAwait(false))
            creado = DateTime.SpecifyKind(rd.GetDateTime(1), DateTimeKind.Utc);
        return new PreTimbreGuardado(xml, creado);
    }

    public async Task<EntradaLedgerVencida?> ObtenerVencidaAsync(TipoComprobante tipo, int folio, CancellationToken ct = default)
    {
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "CFDI_Ledger_ListarVencidos";
        cmd.CommandTimeout = _opcionesBd.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = MapeoTipoLedger.ACaracter(tipo) });
        // @folio acota en SQL a una sola fila; la resolucion resuelve un folio.
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // No row means the folio did not match, and null is returned.
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            return null;
        var t = MapeoTipoLedger.DesdeCaracter(reader.GetString(0));
        var f = reader.GetInt32(1);
        var rfcEmisor = reader.IsDBNull(2) ? null : reader.GetString(2);
        var duenioEst = reader.FieldCount > 3 && !reader.IsDBNull(3) ? reader.GetString(3) : null;
        DateTime? envioIniciado = reader.FieldCount > 4 && !reader.IsDBNull(4) ? DateTime.SpecifyKind(reader.GetDateTime(4), DateTimeKind.Utc) : null;
        int? intento = reader.FieldCount > 5 && !reader.IsDBNull(5) ? reader.GetInt32(5) : null;
        var estado = reader.FieldCount > 6 && !reader.IsDBNull(6) ? reader.GetString(6) : null;
        return new EntradaLedgerVencida(t, f, rfcEmisor!, duenioEst, envioIniciado, intento, estado);
    }

    /// <summary>
    /// Streams the stamped entries while the connection stays open. Column 2 is read with GetString
    /// and no DBNull check, so each returned row must carry a UUID.
    /// </summary>
    public async IAsyncEnumerable<EntradaLedgerTimbrada> ListarTimbradosAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "CFDI_Ledger_ListarTimbrados";
        cmd.CommandTimeout = _opcionesBd.TimeoutSegundos;
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var t = MapeoTipoLedger.DesdeCaracter(reader.GetString(0));
            var folio = reader.GetInt32(1);
            var uuid = reader.GetString(2);
            // The emitter RFC is optional and comes back as null when NULL.
            var rfc = reader.IsDBNull(3) ? null : reader.GetString(3);
            yield return new EntradaLedgerTimbrada(t, folio, uuid, rfc);
        }
    }

    /// <summary>
    /// Asks the procedure for the UUID recorded for the folio and returns it trimmed, or null when
    /// the output is NULL, empty or only whitespace.
    /// </summary>
    public async Task<string?> LeerHuerfanoAsync(TipoComprobante tipo, int folio, CancellationToken ct = default)
    {
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "CFDI_Ledger_LeerHuerfano";
        cmd.CommandTimeout = _opcionesBd.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = MapeoTipoLedger.ACaracter(tipo) });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });
        var pUuid = new SqlParameter("@uuid", SqlDbType.VarChar, 50) { Direction = ParameterDirection.Output };
        cmd.Parameters.Add(pUuid);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        var u = pUuid.Value as string;
        // Example: " abc " becomes "abc"; "   " becomes null.
        return !string.IsNullOrWhiteSpace(u) ? u.Trim() : null;
    }

    private async Task EjecutarSpAsync(
        string sp,
        TipoComprobante tipo,
        int folio,
        CancellationToken ct,
        (string nombre, SqlDbType tipo, int tam, string? valor)? extra = null,
        (string nombre, SqlDbType tipo, int? valor)? extraNullableInt = null)
    {
        await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = cn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = sp;
        cmd.CommandTimeout = _opcionesBd.TimeoutSegundos;

        cmd.Parameters.Add(new SqlParameter("@tipo", SqlDbType.Char, 1) { Value = MapeoTipoLedger.ACaracter(tipo) });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });
        // The extra text parameter gets its declared size; callers pass a value already cut with
        // Recortar.
        if (extra is { } e)
            cmd.Parameters.Add(new SqlParameter(e.nombre, e.tipo, e.tam) { Value = e.valor });
        // A null int goes as DBNull.
        if (extraNullableInt is { } ei)
            cmd.Parameters.Add(new SqlParameter(ei.nombre, ei.tipo) { Value = (object?)ei.valor ?? DBNull.Value });

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns null into an empty string and keeps at most max UTF-16 characters; example: a
    /// 450-character reason with max 400 keeps its first 400 characters.
    /// </summary>
    private static string Recortar(string? v, int max)
    {
        v ??= string.Empty;
        return v.Length <= max ? v : v[..max];
    }
}
