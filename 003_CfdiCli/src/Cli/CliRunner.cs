/*
 * Turns command-line arguments into calls to CFDI stamping, cancellation, cancellation-tracking
 * and ledger-recovery services, and turns each outcome into a process exit code. RunAsync picks
 * one of two paths. The compact single-token form is parsed by ParseadorCompacto and goes straight
 * to Ejecutar. The verbose form is a System.CommandLine tree whose handlers validate, call a
 * service, print one result line and set ctx.ExitCode. Both paths meet in Ejecutar for timbrar and
 * cancelar. Exit codes are the shared contract across verbs: 2 for bad arguments, 0 for success,
 * and fixed non-zero codes per outcome that a caller or scheduler can branch on.
 */
using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Recovery;
using Cfdi.Core.Servicios;
using Cfdi.Core.Timbrado;
using Microsoft.Extensions.Logging;

namespace Cfdi.Cli.Cli;

/// <summary>
/// Holds only the injected services, set once in the constructor. Each verbose run builds its own
/// command tree and parser, so no parse state carries from one RunAsync call to the next.
/// </summary>
public sealed class CliRunner
{
    /// <summary>
    /// Motivo que se asienta en el ledger cuando <c>resolver</c> corre sin
    /// <c>--motivo</c>. Con <c>--en-proceso</c> no se admite: ahí se exige
    /// un motivo explícito.
    /// </summary>
    internal const string MotivoResolverDefault
        = "Resuelto manualmente por operador tras verificar contra el SAT";

    /// <summary>
    /// Used only through Ejecutar, for both timbrar and cancelar, whether they arrive by the
    /// compact or the verbose path.
    /// </summary>
    private readonly IFachadaTimbrado _fachada;
    private readonly IServicioRecoveryScan _recoveryScan;
    private readonly IServicioReconciliacionLedger _reconciliacion;
    private readonly IServicioBackfillLedger _backfill;
    /// <summary>
    /// Used only by the `recovery resolver` handler, which calls ResolverAsync and maps its boolean
    /// to exit 0 or 41.
    /// </summary>
    private readonly ILedgerTimbrado _ledger;
    private readonly IAutoChequeoBd _autoChequeo;
    private readonly ILogger<CliRunner> _log;
    /// <summary>
    /// This field and the five below come from optional constructor parameters and can hold null.
    /// Every handler that uses one checks `is null` before the call. The diagnostic handler answers
    /// 41 in that case; the others answer 99.
    /// </summary>
    private readonly IServicioDiagnosticoPac _diagnostico;
    private readonly IResolicitanteCancelacion _resolicitante;
    private readonly IConfirmadorCancelacion _confirmador;
    private readonly IRepositorioSeguimientoCancelacion _bitacoraCancelaciones;
    private readonly IEjecutorCicloSeguimiento _ejecutorCiclo;
    private readonly IServicioAbandonoCancelacion _abandono;

    /// <summary>
    /// The first seven services are required. The last six default to null, so a host can build a
    /// runner without the tracking or diagnostic features and still run timbrar, cancelar, recovery
    /// and verificar.
    /// </summary>
    public CliRunner(
        IFachadaTimbrado fachada,
        IServicioRecoveryScan recoveryScan,
        IServicioReconciliacionLedger reconciliacion,
        IServicioBackfillLedger backfill,
        ILedgerTimbrado ledger,
        IAutoChequeoBd autoChequeo,
        ILogger<CliRunner> log,
        IServicioDiagnosticoPac? diagnostico = null,
        IResolicitanteCancelacion? resolicitante = null,
        IConfirmadorCancelacion? confirmador = null,
        IRepositorioSeguimientoCancelacion? bitacoraCancelaciones = null,
        IEjecutorCicloSeguimiento? ejecutorCiclo = null,
        IServicioAbandonoCancelacion? abandono = null)
    {
        _fachada = fachada;
        _recoveryScan = recoveryScan;
        _reconciliacion = reconciliacion;
        _backfill = backfill;
        _ledger = ledger;
        _autoChequeo = autoChequeo;
        _log = log;
        // The `!` only silences the nullable warning and does not change the value. When a service
        // is not supplied the field stays null, and that is exactly what the handlers test before
        // use.
        _diagnostico = diagnostico!;
        _resolicitante = resolicitante!;
        _confirmador = confirmador!;
        _bitacoraCancelaciones = bitacoraCancelaciones!;
        _ejecutorCiclo = ejecutorCiclo!;
        _abandono = abandono!;
    }

    /// <summary>
    /// Entry point returning the process exit code. The compact check runs first, so any argument
    /// array it accepts never reaches the System.CommandLine parser.
    /// </summary>
    public async Task<int> RunAsync(string[] args)
    {
        if (ParseadorCompacto.EsInvocacionCompacta(args))
        {
            // Only the first argument is handed to the compact path; anything after it is not read
            // there.
            return await EjecutarCompacto(args[0]).ConfigureAwait(false);
        }
        return await EjecutarVerboso(args).ConfigureAwait(false);
    }

    /// <summary>
    /// A compact token that fails to parse prints the parser's reason and returns 2, the same code
    /// as a verbose parse error. On success the call uses Ejecutar's defaults: motive "" and no
    /// substitute. A compact cancellation therefore always leaves the motive to be resolved later.
    /// </summary>
    private async Task<int> EjecutarCompacto(string raw)
    {
        if (!ParseadorCompacto.IntentarParsear(raw, out var cmd, out var fallo))
        {
            Console.Error.WriteLine($"Error de parseo: {fallo}");
            return 2;
        }
        return await Ejecutar(cmd).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the whole verbose command tree on each call, then parses. Parse errors print and
    /// return 2. Otherwise the chosen handler runs, and its ctx.ExitCode becomes the return value.
    /// </summary>
    private async Task<int> EjecutarVerboso(string[] args)
    {
        var root = new RootCommand("cfdi — emisor/cancelador de CFDI 4.0");

        // Shared by timbrar, cancelar, resolicitar, confirmar, abandonar and resolver. The raw
        // text is mapped by IntentarMapearTipo, which also accepts single letters such as `f`.
        var argTipo = new Argument<string>("tipo", "factura | pago | traslado | documento");
        // Typed as int, so a non-numeric folio is a parse error. It is reported by the error loop
        // near the end with exit 2, and no handler runs.
        var argFolio = new Argument<int>("folio", "Folio interno numérico");
        // Required as an int so it can't be empty. The cancelar handler converts it to an
        // invariant-culture string before building the command.
        var optUsuario = new Option<int>("--usuario", "Clave numérica del usuario del sistema (Clave_Siete) que cancela. Obligatorio.") { IsRequired = true };
        // Optional. The cancelar handler turns an absent or blank value into an empty string,
        // which the facade receives unchanged.
        var optMotivo = new Option<string?>("--motivo", "Clave SAT c_MotivoCancelacion: 01 (con sustitución, requiere --sustituto), 02, 03, 04. Sin --motivo se usa el que capturó el ERP (Factura) o 02.");
        var optSustituto = new Option<string?>("--sustituto", "UUID del CFDI sustituto (obligatorio cuando --motivo=01).");
        var optSandbox = new Option<bool>("--sandbox", "Fuerza timbrado en sandbox EdiCom (getCfdiTest), ignora en_produccion de la BD.");
        var optRelacionadoFolio = new Option<int?>("--relacionado-folio", "Folio interno cuyo UUID se relaciona (CfdiRelacionados). Requiere --tipo-relacion.");
        var optTipoRelacion = new Option<string?>("--tipo-relacion", "Clave c_TipoRelacion SAT (01..07) para el folio relacionado. Requiere --relacionado-folio.");

        // Stamps one document. It takes the type and folio, an optional sandbox override, and an
        // optional related folio with its relation type.
        var timbrar = new Command("timbrar", "Timbra un comprobante");
        timbrar.Add(argTipo); timbrar.Add(argFolio); timbrar.Add(optSandbox);
        timbrar.Add(optRelacionadoFolio); timbrar.Add(optTipoRelacion);
        timbrar.SetHandler(async ctx =>
        {
            var t = ctx.ParseResult.GetValueForArgument(argTipo);
            var f = ctx.ParseResult.GetValueForArgument(argFolio);
            var sandbox = ctx.ParseResult.GetValueForOption(optSandbox);
            var relFolio = ctx.ParseResult.GetValueForOption(optRelacionadoFolio);
            var relTipo = ctx.ParseResult.GetValueForOption(optTipoRelacion);
            // An unknown type stops with exit 2 before the relation checks or any service call.
            if (!IntentarMapearTipo(t, out var tipo))
            { Console.Error.WriteLine($"Tipo desconocido: {t}"); ctx.ExitCode = 2; return; }
            // Exclusive-or test: the two relation options must be given together or not at all.
            // With --relacionado-folio 120 and no --tipo-relacion, the check reads `true != false`
            // and the handler exits with 2. A --tipo-relacion of only spaces counts as absent.
            if (relFolio.HasValue != !string.IsNullOrWhiteSpace(relTipo))
            { Console.Error.WriteLine("--relacionado-folio y --tipo-relacion deben usarse juntos."); ctx.ExitCode = 2; return; }
            // relTipo is non-blank here because the check above passed with relFolio set, so the
            // `!` and Trim are safe. With neither option given, the relation is null.
            RelacionSolicitada? relacion = relFolio.HasValue
                ? new RelacionSolicitada(relTipo!.Trim(), relFolio.Value) : null;
            // Without --sandbox the value is Auto, which leaves the environment choice to the
            // facade.
            var ambiente = sandbox ? AmbientePacSolicitado.ForzarSandbox : AmbientePacSolicitado.Auto;
            // Built with a null user. Ejecutar's log line prints it that way, and the timbrar
            // branch never reads the user.
            ctx.ExitCode = await Ejecutar(new ComandoCli(AccionCli.Timbrar, tipo, f, null, ambiente, relacion)).ConfigureAwait(false);
        });

        // Requests cancellation of one document through the facade. Motive and substitute are
        // optional here, and their defaults are resolved downstream.
        var cancelar = new Command("cancelar", "Cancela un comprobante");
        cancelar.Add(argTipo); cancelar.Add(argFolio); cancelar.Add(optUsuario);
        cancelar.Add(optMotivo); cancelar.Add(optSustituto);
        cancelar.SetHandler(async ctx =>
        {
            var t = ctx.ParseResult.GetValueForArgument(argTipo);
            var f = ctx.ParseResult.GetValueForArgument(argFolio);
            // Converted with the invariant culture so the number text does not depend on the
            // machine's culture. Because --usuario is required, Ejecutar's "cli" fallback never
            // applies to this path.
            var usuario = ctx.ParseResult.GetValueForOption(optUsuario).ToString(CultureInfo.InvariantCulture);
            // Vacío = el motivo no se pidió: se resuelve después (ERP o 02).
            var motivoArg = ctx.ParseResult.GetValueForOption(optMotivo)?.Trim();
            // A value of only spaces trims to empty, so it also counts as no motive.
            var motivo = string.IsNullOrEmpty(motivoArg) ? "" : motivoArg;
            // A blank --sustituto becomes null below. A non-blank one is passed as typed, without
            // trimming.
            var sustituto = ctx.ParseResult.GetValueForOption(optSustituto);
            if (!IntentarMapearTipo(t, out var tipo))
            { Console.Error.WriteLine($"Tipo desconocido: {t}"); ctx.ExitCode = 2; return; }
            ctx.ExitCode = await Ejecutar(
                new ComandoCli(AccionCli.Cancelar, tipo, f, usuario),
                motivo, string.IsNullOrWhiteSpace(sustituto) ? null : sustituto).ConfigureAwait(false);
        });

        // timbrar and cancelar sit at the root, so they are called as `cfdi timbrar ...` and `cfdi
        // cancelar ...`, not under a group.
        root.AddCommand(timbrar);
        root.AddCommand(cancelar);

        // ---------------------------------------------------------------------
        // Seguimiento de cancelaciones pendientes. Sin `cancelacion iniciar`:
        // los únicos que lanzan una petición al PAC son `resolicitar` (con
        // --motivo/--usuario) y `cancelar`.
        // ---------------------------------------------------------------------
        var optMotivoSeg = new Option<string?>("--motivo",
            "Clave SAT c_MotivoCancelacion: 01 (requiere --sustituto), 02, 03, 04.")
        { IsRequired = true };
        // A separate instance from optMotivoSeg because that one is required. For confirmar the
        // motive is optional and is checked against the log row by DecidirConfirmacion.
        var optMotivoConfirmar = new Option<string?>("--motivo",
            "Opcional: el motivo sale de la bitácora; si la fila no tiene motivo registrado, del ERP (motivo_sat y sustituta; 02 si no hay). Si se da, debe coincidir con el de la bitácora.");
        // Shared by resolicitar, confirmar and abandonar. These services take the user as an int,
        // unlike the facade path, which takes a string.
        var optUsuarioSeg = new Option<int>("--usuario",
            "Clave numérica del usuario del sistema (Clave_Siete). Obligatorio.")
        { IsRequired = true };
        var optSustitutoSeg = new Option<string?>("--sustituto",
            "UUID del CFDI sustituto (obligatorio con --motivo 01, y solo con él).");

        // Asks for the cancellation again for a document in the tracking log. The checks run in
        // this order: type mapping, argument rules, service wiring, then the Traslado rejection.
        // Only after all of them does the service run.
        var resolicitar = new Command("resolicitar",
            "Vuelve a pedir la cancelación de un comprobante de la bitácora (consulta al SAT antes del PAC; no la repite si el SAT ya la tiene en proceso)");
        resolicitar.Add(argTipo); resolicitar.Add(argFolio); resolicitar.Add(optUsuarioSeg);
        resolicitar.Add(optMotivoSeg); resolicitar.Add(optSustitutoSeg);
        resolicitar.SetHandler(async ctx =>
        {
            var tipoRaw = ctx.ParseResult.GetValueForArgument(argTipo);
            var folio = ctx.ParseResult.GetValueForArgument(argFolio);
            var usuario = ctx.ParseResult.GetValueForOption(optUsuarioSeg);
            // The option is required, so null should not occur after a successful parse; the `??`
            // still guards it. The value is trimmed before the rules see it.
            var motivo = (ctx.ParseResult.GetValueForOption(optMotivoSeg) ?? string.Empty).Trim();
            var sustitutoRaw = ctx.ParseResult.GetValueForOption(optSustitutoSeg);
            // Unlike cancelar, the substitute here is trimmed, and a blank one becomes null.
            var sustituto = string.IsNullOrWhiteSpace(sustitutoRaw) ? null : sustitutoRaw.Trim();
            if (!IntentarMapearTipo(tipoRaw, out var tipo))
            { Console.Error.WriteLine($"Tipo desconocido: {tipoRaw}"); ctx.ExitCode = 2; return; }
            // Argument rules run before the wiring check, so bad input gets exit 2 even on a build
            // without the resolicitation service.
            var error = ReglasVerbosSeguimiento.ValidarArgumentos(folio, usuario, motivo, sustituto);
            if (error is not null)
            { Console.Error.WriteLine(error); ctx.ExitCode = 2; return; }
            // No service wired means exit 99; nothing is printed to stdout.
            if (_resolicitante is null)
            { Console.Error.WriteLine("[resolicitar] el servicio de re-solicitud no está cableado en este binario."); ctx.ExitCode = 99; return; }
            // Traslado is refused after validation. NegarTraslado prints the refusal and returns
            // 44 without any service call.
            if (tipo == TipoComprobante.Traslado)
            { ctx.ExitCode = NegarTraslado("RESOLICITUD", tipo, folio); return; }

            // The invocation's token goes to the service and is also used by the catch filter to
            // tell a user cancellation from a failure.
            var ct = ctx.GetCancellationToken();
            // Any exception other than an OperationCanceledException raised while ct is cancelled
            // is caught below and becomes exit 30. A user cancellation is not caught and leaves
            // the handler.
            try
            {
                var r = await _resolicitante
                    .ResolicitarAsync(tipo, folio, usuario, motivo, sustituto, ct)
                    .ConfigureAwait(false);
                // ExitSeguimientoCancelacion.Mapear combines the four result flags into one exit
                // code. ImprimirSeguimiento then picks stdout or stderr and the trailing advice
                // from that same code.
                var exit = ExitSeguimientoCancelacion.Mapear(
                    r.Resolicitada, r.FalloSistemico, r.EstadoFinal, r.NoEnviada);
                ImprimirSeguimiento("RESOLICITUD", tipo, folio, exit, r.EstadoFinal, r.Mensaje);
                ctx.ExitCode = exit;
            }
            catch (Exception ex) when (!EsCancelacionDelUsuario(ex, ct))
            {
                // ImprimirFalloInesperado logs the exception with its stack, prints the message,
                // and returns 30.
                ctx.ExitCode = ImprimirFalloInesperado("RESOLICITUD", tipo, folio, ex);
            }
        });

        // Closes a cancellation the log holds as confirmable. It reads the log row, decides
        // locally whether to proceed and with which motive, and only then calls the confirmer.
        var confirmar = new Command("confirmar",
            "Cierra una cancelación que la bitácora tiene Confirmable (el SAT ya la reporta Cancelada): trae el acuse y asienta el ERP");
        confirmar.Add(argTipo); confirmar.Add(argFolio);
        confirmar.Add(optUsuarioSeg); confirmar.Add(optMotivoConfirmar);
        confirmar.SetHandler(async ctx =>
        {
            var tipoRaw = ctx.ParseResult.GetValueForArgument(argTipo);
            var folio = ctx.ParseResult.GetValueForArgument(argFolio);
            var usuario = ctx.ParseResult.GetValueForOption(optUsuarioSeg);
            var motivoArg = ctx.ParseResult.GetValueForOption(optMotivoConfirmar)?.Trim();
            if (!IntentarMapearTipo(tipoRaw, out var tipo))
            { Console.Error.WriteLine($"Tipo desconocido: {tipoRaw}"); ctx.ExitCode = 2; return; }
            // The argument may be null; passing null means no motive was given and the log row's
            // motive will be used.
            var error = ReglasVerbosSeguimiento.ValidarArgumentosConfirmar(folio, usuario, motivoArg);
            if (error is not null)
            { Console.Error.WriteLine(error); ctx.ExitCode = 2; return; }
            // Confirmation needs two optional services, the confirmer and the tracking log. A
            // build missing either answers 99.
            if (_confirmador is null)
            { Console.Error.WriteLine("[confirmar] el servicio de confirmación no está cableado en este binario."); ctx.ExitCode = 99; return; }
            if (_bitacoraCancelaciones is null)
            { Console.Error.WriteLine("[confirmar] la bitácora de cancelaciones no está cableada en este binario."); ctx.ExitCode = 99; return; }
            if (tipo == TipoComprobante.Traslado)
            { ctx.ExitCode = NegarTraslado("CONFIRMACION", tipo, folio); return; }

            var ct = ctx.GetCancellationToken();
            try
            {
                // The row is read before the confirmer is called, so a refusal from
                // DecidirConfirmacion costs no call to the confirmer.
                var fila = await _bitacoraCancelaciones
                    .ObtenerAsync(tipo, folio, ct)
                    .ConfigureAwait(false);
                // The decision carries whether to proceed, the exit code when it does not, a
                // message, the log state, and the motive to use. The motive sent to the confirmer
                // comes from this decision, not from the raw option.
                var decision = ReglasVerbosSeguimiento.DecidirConfirmacion(fila, motivoArg);
                if (!decision.Procede)
                {
                    // Exit 2 from the decision is treated as an argument error and printed bare,
                    // without the verb and state framing ImprimirSeguimiento adds.
                    if (decision.Exit == 2)
                    {
                        Console.Error.WriteLine(decision.Mensaje);
                    }
                    else
                    {
                        // Any non-2 refusal is reported like a service outcome. It shows the row's
                        // state, or SIN BITACORA when the state is null, and the `!` assumes such
                        // refusals carry a message.
                        ImprimirSeguimiento("CONFIRMACION", tipo, folio,
                            decision.Exit, decision.Estado, decision.Mensaje!);
                    }

                    // Returning here skips the confirmer entirely. The exit code is the decision's
                    // own.
                    ctx.ExitCode = decision.Exit;
                    return;
                }

                // `decision.Motivo!` assumes a decision that proceeds always supplies a motive.
                var r = await _confirmador
                    .ConfirmarAsync(tipo, folio, usuario, decision.Motivo!, ct)
                    .ConfigureAwait(false);
                // Same mapping as resolicitar, with Confirmada in place of Resolicitada as the
                // success flag.
                var exit = ExitSeguimientoCancelacion.Mapear(
                    r.Confirmada, r.FalloSistemico, r.EstadoFinal, r.NoEnviada);
                ImprimirSeguimiento("CONFIRMACION", tipo, folio, exit, r.EstadoFinal, r.Mensaje);
                ctx.ExitCode = exit;
            }
            catch (Exception ex) when (!EsCancelacionDelUsuario(ex, ct))
            {
                // Same unexpected-failure path as resolicitar: log, stderr, exit 30.
                ctx.ExitCode = ImprimirFalloInesperado("CONFIRMACION", tipo, folio, ex);
            }
        });

        // Ciclo: universo operativo contra el SAT; no llama al PAC.
        var optRfcCiclo = new Option<string?>("--rfc", "RFC emisor; sin él, todos los emisores en producción de la base.");
        // Passed straight to the executor for ciclo. retro ignores this option and always sends
        // true.
        var optForzar = new Option<bool>("--forzar", "Consulta aunque la bitácora se haya consultado hace poco (nunca salta el candado).");
        // Runs the tracking cycle over the range computed from today's date. The work is delegated
        // to EjecutarCicloCli, which owns the exit-code mapping.
        var ciclo = new Command("ciclo", "Adopta, consulta al SAT y clasifica las cancelaciones del universo (01 May 2026 a mañana, sin Traslado). No llama al PAC.");
        // With no --rfc, null is passed and the executor decides which issuers to cover.
        ciclo.Add(optRfcCiclo);
        ciclo.Add(optForzar);
        ciclo.SetHandler(async ctx =>
        {
            // The range comes from UniversoSeguimientoCancelacion.Rango, given DateTime.Today on
            // this machine, so the result depends on the local date.
            var (desde, hasta) = UniversoSeguimientoCancelacion.Rango(DateTime.Today);
            ctx.ExitCode = await EjecutarCicloCli(
                    ClaseCicloSeguimiento.Ciclo,
                    ctx.ParseResult.GetValueForOption(optRfcCiclo),
                    desde, hasta,
                    ctx.ParseResult.GetValueForOption(optForzar),
                    ctx.GetCancellationToken())
                .ConfigureAwait(false);
        });

        // Retro: audita lo que el ERP asentó como cancelado en un rango.
        var optDesde = new Option<DateTime>("--desde", "Primer día (yyyy-MM-dd).") { IsRequired = true };
        // Both dates are required. The handler drops any time-of-day part with `.Date`.
        var optHasta = new Option<DateTime>("--hasta", "Último día, inclusivo (yyyy-MM-dd).") { IsRequired = true };
        var optRfcRetro = new Option<string?>("--rfc", "RFC emisor; sin él, todos los emisores en producción de la base.");
        // Audits a user-given date range with the same executor as ciclo, but with class Retro and
        // forzar fixed to true.
        var retro = new Command("retro", "Audita contra el SAT lo que el ERP ya asentó como cancelado en el rango. No llama al PAC.");
        retro.Add(optDesde);
        retro.Add(optHasta);
        retro.Add(optRfcRetro);
        retro.SetHandler(async ctx =>
        {
            // Inclusivo: rango semiabierto [desde, hasta + 1 día).
            var desde = ctx.ParseResult.GetValueForOption(optDesde).Date;
            // `.Date` also strips a time typed on the command line, so `--hasta` always means the
            // whole day.
            var hasta = ctx.ParseResult.GetValueForOption(optHasta).Date;
            // Equal dates are allowed; only a reversed range is refused with exit 2.
            if (hasta < desde)
            {
                Console.Error.WriteLine("--hasta no puede ser anterior a --desde.");
                ctx.ExitCode = 2;
                return;
            }
            // The upper bound passed is hasta plus one day. With --desde and --hasta on the same
            // day D, the executor receives [D, D+1), exactly one full day.
            ctx.ExitCode = await EjecutarCicloCli(
                    ClaseCicloSeguimiento.Retro,
                    ctx.ParseResult.GetValueForOption(optRfcRetro),
                    desde, hasta.AddDays(1), forzar: true,
                    ctx.GetCancellationToken())
                .ConfigureAwait(false);
        });

        // Abandono: nota obligatoria; nunca llama al PAC.
        var optNota = new Option<string>("--nota", "Por qué se abandona. Obligatoria.") { IsRequired = true };
        // Stops tracking one cancellation. The note is required and checked non-empty. As with the
        // other tracking verbs, Traslado is refused with 44.
        var abandonar = new Command("abandonar", "Deja de vigilar una cancelación (nota obligatoria). Una Confirmable solo tras las confirmaciones fallidas configuradas. No llama al PAC.");
        abandonar.Add(argTipo);
        abandonar.Add(argFolio);
        abandonar.Add(optUsuarioSeg);
        abandonar.Add(optNota);
        abandonar.SetHandler(async ctx =>
        {
            var tipoRaw = ctx.ParseResult.GetValueForArgument(argTipo);
            var folio = ctx.ParseResult.GetValueForArgument(argFolio);
            var usuario = ctx.ParseResult.GetValueForOption(optUsuarioSeg);
            // IsRequired only ensures the option is present; a note of spaces trims to empty and
            // is refused below with exit 2.
            var nota = (ctx.ParseResult.GetValueForOption(optNota) ?? string.Empty).Trim();
            if (!IntentarMapearTipo(tipoRaw, out var tipo))
            { Console.Error.WriteLine($"Tipo desconocido: {tipoRaw}"); ctx.ExitCode = 2; return; }
            // Reuses the confirmar validator with a null motive, so only folio and usuario are
            // given to it.
            var error = ReglasVerbosSeguimiento.ValidarArgumentosConfirmar(folio, usuario, null);
            if (error is not null)
            { Console.Error.WriteLine(error); ctx.ExitCode = 2; return; }
            // The note check runs after the folio and user rules, so bad folios report first.
            if (nota.Length == 0)
            { Console.Error.WriteLine("--nota es obligatoria y no puede ir vacía."); ctx.ExitCode = 2; return; }
            // No service wired means exit 99, checked before the Traslado rule.
            if (_abandono is null)
            { Console.Error.WriteLine("[abandonar] el servicio de abandono no está cableado en este binario."); ctx.ExitCode = 99; return; }
            if (tipo == TipoComprobante.Traslado)
            { ctx.ExitCode = NegarTraslado("ABANDONO", tipo, folio); return; }

            var ct = ctx.GetCancellationToken();
            try
            {
                var r = await _abandono
                    .AbandonarAsync(tipo, folio, usuario, nota, ct)
                    .ConfigureAwait(false);
                // 0 abandonada; 44 sin fila en la bitácora; 10 para el resto.
                var exit = r.Abandonada ? 0 : r.SinFila ? 44 : 10;
                // For an exit of 10 or 44, ImprimirSeguimiento adds the no-log tail when r.Estado
                // is null and the needs-review tail otherwise.
                ImprimirSeguimiento("ABANDONO", tipo, folio, exit, r.Estado, r.Mensaje);
                ctx.ExitCode = exit;
            }
            catch (Exception ex) when (!EsCancelacionDelUsuario(ex, ct))
            {
                ctx.ExitCode = ImprimirFalloInesperado("ABANDONO", tipo, folio, ex);
            }
        });

        // Groups the five tracking verbs under `cancelacion`, so they run as `cfdi cancelacion
        // <verbo> ...`.
        var cancelacionGrp = new Command("cancelacion", "Seguimiento de cancelaciones (ciclo, retro, re-solicitud, confirmación, abandono)");
        cancelacionGrp.AddCommand(ciclo);
        cancelacionGrp.AddCommand(retro);
        cancelacionGrp.AddCommand(resolicitar);
        cancelacionGrp.AddCommand(confirmar);
        cancelacionGrp.AddCommand(abandonar);
        root.AddCommand(cancelacionGrp);

        // Passed to the scan service, which the description says writes nothing in this mode. The
        // exit code rules are the same either way.
        var optDry = new Option<bool>("--dry", "Lista pendientes y verifica BD por UUID, NO escribe BD ni mueve JSONs.");
        var optTipo = new Option<string?>("--tipo", "Filtra por tipo (F/P/T/D). Sin valor = todos.");
        // Processes orphaned recovery entries, optionally for one type, and reports four counts.
        var scan = new Command("scan", "Procesa pendientes de recovery huérfanos");
        scan.AddOption(optDry);
        scan.AddOption(optTipo);
        scan.SetHandler(async ctx =>
        {
            var dry = ctx.ParseResult.GetValueForOption(optDry);
            var tipoRaw = ctx.ParseResult.GetValueForOption(optTipo);
            // Null means no type filter. An absent or blank --tipo leaves it null.
            TipoComprobante? filtro = null;
            if (!string.IsNullOrWhiteSpace(tipoRaw))
            {
                // The option takes the same words and letters as the type argument. An unknown
                // value ends with exit 2 before the service is called.
                if (!IntentarMapearTipo(tipoRaw, out var t))
                { Console.Error.WriteLine($"--tipo desconocido: {tipoRaw}"); ctx.ExitCode = 2; return; }
                filtro = t;
            }
            var r = await _recoveryScan.EjecutarAsync(filtro, dry, ctx.GetCancellationToken()).ConfigureAwait(false);
            Console.WriteLine($"[recovery] Resumen: {FormatearConteo(r.Procesados)} procesados, {FormatearConteo(r.YaPersistidos)} ya persistidos, {FormatearConteo(r.Recuperados)} recuperados, {FormatearConteo(r.FallidosPersistentes)} fallidos persistentes");
            // Any persistent failure gives 41; otherwise 0, dry run or not. The other counts never
            // change the exit code.
            ctx.ExitCode = r.FallidosPersistentes > 0 ? 41 : 0;
        });

        // ---- reconciliar ----------------------------------------------------
        // Sanador del ledger EN_PROCESO. Para cada lease vencido pregunta si
        // su UUID está en la BD fiscal o si el PAC reconoce su pre-timbre; lo
        // que encuentra se sana a TIMBRADO. Lo que no encuentra se deja
        // intacto: el timbrador lo retoma al vencer el lease. Nunca libera ni
        // manda a revisión. Corre desde cualquier estación.
        var optIncluirRevision = new Option<bool>("--incluir-revision",
            "Re-evalúa también las filas en REQUIERE_REVISION buscando UUID en la BD fiscal o en el PAC.");
        // Con <tipo> <folio> reconcilia solo ese folio e informa sobre SU
        // evidencia en vez de un resumen.
        var argTipoReconciliar = new Argument<string?>("tipo",
            getDefaultValue: () => null,
            "Opcional, con <folio>: factura | pago | traslado | documento");
        // Both positional arguments default to null, which lets `reconciliar` with no arguments
        // run the full sweep.
        var argFolioReconciliar = new Argument<int?>("folio",
            getDefaultValue: () => null,
            "Opcional, con <tipo>: reconcilia solo ese folio");
        // Has two modes. With no positional arguments it sweeps, and --incluir-revision is
        // allowed. With both <tipo> and <folio> it checks one folio and reports that folio's
        // outcome.
        var reconciliar = new Command("reconciliar",
            "Reconcilia filas EN_PROCESO vencidas del ledger anti-doble-timbrado: las sana a TIMBRADO si encuentra su UUID en la BD fiscal o si el PAC reconoce el pre-timbre. Lo que no tiene UUID queda intacto (pospuesto): el timbrador lo retoma solo al vencer el lease. Nunca libera ni manda nada a revisión manual; corre desde cualquier estación. Con <tipo> <folio> reconcilia solo ese folio (exit 0 sanado, 41 sin evidencia, 43 no evaluable: lease vivo, PAC sin responder o conflicto)");
        reconciliar.Add(argTipoReconciliar);
        reconciliar.Add(argFolioReconciliar);
        reconciliar.Add(optIncluirRevision);
        reconciliar.SetHandler(async ctx =>
        {
            var incluirRevision = ctx.ParseResult.GetValueForOption(optIncluirRevision);
            var tipoRaw = ctx.ParseResult.GetValueForArgument(argTipoReconciliar);
            var folioUno = ctx.ParseResult.GetValueForArgument(argFolioReconciliar);
            // Giving either argument selects single-folio mode. The next checks require both and
            // forbid --incluir-revision, each failing with exit 2.
            if (tipoRaw is not null || folioUno.HasValue)
            {
                if (tipoRaw is null || !folioUno.HasValue)
                {
                    Console.Error.WriteLine(
                        "Para reconciliar un solo folio se necesitan los dos: <tipo> <folio>.");
                    ctx.ExitCode = 2;
                    return;
                }
                if (incluirRevision)
                {
                    Console.Error.WriteLine(
                        "--incluir-revision es del barrido; con <tipo> <folio> no aplica.");
                    ctx.ExitCode = 2;
                    return;
                }
                if (!IntentarMapearTipo(tipoRaw, out var tipoUno))
                {
                    Console.Error.WriteLine($"Tipo desconocido: {tipoRaw}");
                    ctx.ExitCode = 2;
                    return;
                }
                // Single-folio call; its outcome is Sanado, SinEvidencia or something else, mapped
                // below to 0, 41 or 43.
                var uno = await _reconciliacion
                    .ReconciliarFolioAsync(tipoUno, folioUno.Value, ctx.GetCancellationToken())
                    .ConfigureAwait(false);
                // "N0" with the invariant culture groups thousands with commas, so folio 12345
                // prints as "12,345".
                var folioTxt = folioUno.Value.ToString("N0", CultureInfo.InvariantCulture);
                switch (uno.Desenlace)
                {
                    case DesenlaceReconciliacionFolio.Sanado:
                        Console.WriteLine($"[reconciliacion] {tipoUno} folio {folioTxt} sanado a TIMBRADO (uuid {uno.Uuid}).");
                        ctx.ExitCode = 0;
                        break;
                    case DesenlaceReconciliacionFolio.SinEvidencia:
                        Console.Error.WriteLine($"[reconciliacion] {tipoUno} folio {folioTxt}: sin UUID en la BD fiscal ni en el PAC ({uno.Motivo}); nada cambió.");
                        ctx.ExitCode = 41;
                        break;
                    // Any other outcome, such as a live lease or an unanswered PAC query per the
                    // command text, is reported as not evaluable with 43.
                    default:
                        Console.Error.WriteLine($"[reconciliacion] {tipoUno} folio {folioTxt}: no se pudo evaluar ({uno.Motivo}); nada cambió.");
                        ctx.ExitCode = 43;
                        break;
                }
                // Returns before the sweep, so single-folio mode never also runs EjecutarAsync.
                return;
            }
            // Sweep mode. The flag decides whether rows awaiting review are re-examined along with
            // expired in-process rows.
            var r = await _reconciliacion.EjecutarAsync(incluirRevision, ctx.GetCancellationToken()).ConfigureAwait(false);
            Console.WriteLine($"[reconciliacion] Resumen: revisadas {FormatearConteo(r.Revisados)}, " +
                              $"sanadas {FormatearConteo(r.Sanados)} ({FormatearConteo(r.SanadosPorPac)} por PAC), " +
                              $"pospuestas {FormatearConteo(r.Pospuestos)}, " +
                              $"fallidas {FormatearConteo(r.Fallidos)}");
            // Only failures raise the exit to 41. Postponed rows still end with 0.
            ctx.ExitCode = r.Fallidos > 0 ? 41 : 0;
        });

        // ---- backfill -------------------------------------------------------
        // Recupera del PAC la fila fiscal ausente de los folios TIMBRADO
        // huérfanos. getCfdiFromUUID sirve el comprobante de un UUID ya
        // emitido: no toca la serie ni re-timbra.
        var optDryBackfill = new Option<bool>("--dry",
            "Solo diagnóstico: lista los TIMBRADO sin fila fiscal, NO llama al PAC ni escribe BD.");
        // Recovers missing fiscal rows for folios the ledger holds as stamped. --dry is passed
        // through to the service.
        var backfill = new Command("backfill",
            "Recupera del PAC (getCfdiFromUUID) la fila fiscal perdida de folios TIMBRADO huérfanos (crash entre timbrado y persistencia). NUNCA re-timbra. Requiere conectividad al PAC de producción.");
        backfill.AddOption(optDryBackfill);
        backfill.SetHandler(async ctx =>
        {
            var dry = ctx.ParseResult.GetValueForOption(optDryBackfill);
            var r = await _backfill.EjecutarAsync(dry, ctx.GetCancellationToken()).ConfigureAwait(false);
            Console.WriteLine($"[backfill] Resumen: {FormatearConteo(r.Revisados)} revisados, {FormatearConteo(r.SinFilaFiscal)} sin fila fiscal, {FormatearConteo(r.Recuperados)} recuperados, {FormatearConteo(r.Fallidos)} fallidos");
            // As with scan and reconciliar, exit 41 only when the failure count is above zero.
            ctx.ExitCode = r.Fallidos > 0 ? 41 : 0;
        });

        // ---- resolver -------------------------------------------------------
        // Destrabe operativo del ledger anti-doble-timbrado: libera un folio
        // atorado en REQUIERE_REVISION tras verificar contra el SAT.
        // `--fallido` (NO timbrado, vuelve reclamable); `--timbrado <uuid>` si
        // el SAT confirma que SÍ. Con `--en-proceso` también aplica a filas
        // EN_PROCESO con lease vencido; nunca libera un lease vivo.
        var optFallido = new Option<bool>("--fallido",
            "La verificación contra el SAT confirmó que el folio NO se timbró: vuelve a FALLIDO (reclamable para re-timbrar).");
        var optTimbradoUuid = new Option<string?>("--timbrado",
            "El folio SÍ está timbrado: sana a TIMBRADO con este UUID (el confirmado en el SAT).");
        // Defaults to MotivoResolverDefault. The handler still falls back to the same constant if
        // the value comes back null.
        var optMotivoResolver = new Option<string?>("--motivo",
            getDefaultValue: () => MotivoResolverDefault,
            "Motivo que queda asentado en el ledger (auditoría del destrabe).");
        var optEnProceso = new Option<bool>("--en-proceso",
            "Amplía el destrabe a filas EN_PROCESO con lease vencido. Exige --motivo explícito. El SP nunca libera un lease vivo.");
        // Frees a stuck ledger row. It needs exactly one verdict, --fallido or --timbrado <uuid>.
        // The single call to ResolverAsync returns true (exit 0) or false (exit 41).
        var resolver = new Command("resolver",
            "Destraba manualmente un folio REQUIERE_REVISION del ledger anti-doble-timbrado (con --en-proceso, también EN_PROCESO con lease vencido). Requiere verificar antes el folio contra el SAT y exactamente una opción: --fallido (NO timbrado, vuelve reclamable) o --timbrado <uuid> (SÍ timbrado).");
        resolver.Add(argTipo); resolver.Add(argFolio);
        resolver.Add(optFallido); resolver.Add(optTimbradoUuid); resolver.Add(optMotivoResolver);
        resolver.Add(optEnProceso);
        resolver.SetHandler(async ctx =>
        {
            var tipoRaw = ctx.ParseResult.GetValueForArgument(argTipo);
            var folio = ctx.ParseResult.GetValueForArgument(argFolio);
            var esFallido = ctx.ParseResult.GetValueForOption(optFallido);
            var timbradoUuidRaw = ctx.ParseResult.GetValueForOption(optTimbradoUuid);
            var motivo = ctx.ParseResult.GetValueForOption(optMotivoResolver)
                         ?? MotivoResolverDefault;
            // This option widens the ledger call to expired in-process rows and raises the motive
            // requirement checked next.
            var enProceso = ctx.ParseResult.GetValueForOption(optEnProceso);
            // Con --en-proceso el motivo por defecto no basta: debe asentarse
            // la evidencia que respalda el veredicto.
            if (enProceso && string.Equals(motivo, MotivoResolverDefault, StringComparison.Ordinal))
            {
                // The check compares the text with the default by ordinal comparison. A --motivo
                // typed with exactly the default sentence is refused too; any other text passes.
                Console.Error.WriteLine(
                    "--en-proceso exige --motivo explícito: asiente la evidencia que respalda el veredicto (p.ej. \"Descarga CFDI del SAT 01-08 Ago, cobertura 100%: sin comprobante\").");
                ctx.ExitCode = 2;
                return;
            }
            // Type mapping runs after the motive check, so a missing motive with --en-proceso
            // reports first even when the type is also wrong.
            if (!IntentarMapearTipo(tipoRaw, out var tipo))
            { Console.Error.WriteLine($"Tipo desconocido: {tipoRaw}"); ctx.ExitCode = 2; return; }
            // A --timbrado of only spaces counts as not given.
            var esTimbrado = !string.IsNullOrWhiteSpace(timbradoUuidRaw);
            // Equal flags mean both verdicts or neither; either way, exit 2. A lone --fallido or a
            // lone non-blank --timbrado passes.
            if (esFallido == esTimbrado)
            {
                Console.Error.WriteLine("Usa exactamente una de las dos opciones: --fallido (el SAT NO tiene el folio) o --timbrado <uuid> (el SAT SÍ lo tiene).");
                ctx.ExitCode = 2;
                return;
            }
            // El UUID debe ir en el formato de 36 caracteres con guiones (D),
            // el mismo con que se busca en el SAT.
            string? uuidValidado = null;
            if (esTimbrado)
            {
                // `!` is safe here because esTimbrado was derived from the same value being
                // non-blank.
                uuidValidado = timbradoUuidRaw!.Trim();
                // Format "D" accepts only 32 hex digits in 8-4-4-4-12 groups with hyphens and no
                // braces, in either letter case. The trimmed text is what gets sent, not a
                // reformatted Guid.
                if (!Guid.TryParseExact(uuidValidado, "D", out _))
                {
                    Console.Error.WriteLine(
                        $"UUID inválido: '{uuidValidado}'. Debe ser el folio fiscal de 36 caracteres con formato 8-4-4-4-12 (ej. AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE), tal como aparece en la Consulta CFDI del SAT.");
                    ctx.ExitCode = 2;
                    return;
                }
            }
            // The UUID is passed only for the Timbrado verdict; for Fallido, uuidValidado stays
            // null.
            var resolucion = esTimbrado ? ResolucionRevision.Timbrado : ResolucionRevision.Fallido;
            // The ledger call gets the verdict, the UUID or null, the motive, and the en-proceso
            // flag. Its boolean is the only signal for which message and exit code follow.
            var resuelto = await _ledger.ResolverAsync(tipo, folio, resolucion, uuidValidado, motivo, enProceso, ctx.GetCancellationToken()).ConfigureAwait(false);
            var folioTxt = folio.ToString("N0", CultureInfo.InvariantCulture);
            if (resuelto)
            {
                Console.WriteLine($"[resolver] {tipo} folio {folioTxt} resuelto a {(esTimbrado ? "TIMBRADO" : "FALLIDO (reclamable para re-timbrar)")}.");
                ctx.ExitCode = 0;
            }
            else
            {
                // Sin `--en-proceso` solo aplica a REQUIERE_REVISION; con él,
                // también a EN_PROCESO con lease vencido.
                Console.Error.WriteLine(!enProceso
                    ? $"[resolver] {tipo} folio {folioTxt} no está en REQUIERE_REVISION; nada que resolver."
                    : $"[resolver] {tipo} folio {folioTxt} no se destrabó: no está en " +
                      "REQUIERE_REVISION ni en EN_PROCESO, o su lease sigue vivo (hay " +
                      "otro intento de timbrado en curso). Espere a que venza y reintente.");
                ctx.ExitCode = 41;
            }
        });

        // ---- diagnostico getuuid -----------------------------------------
        // Sonda de SOLO LECTURA contra el PAC, con el pre-timbre del folio
        // que tenga esta máquina. No toca el ledger, la BD ni el disco.
        var argTipoDiag = new Argument<string>("tipo", "factura | pago | traslado | documento");
        var argFolioDiag = new Argument<int>("folio", "Folio interno numérico");
        // Required so the handler always has an RFC to pass to the diagnostic service and print in
        // the header.
        var optRfcDiag = new Option<string>("--rfc", "RFC del emisor (el del pre-timbre y el de las credenciales del PAC).")
        { IsRequired = true };
        var optSandboxDiag = new Option<bool>("--sandbox",
            "Consulta el ambiente de pruebas (getUUIDTest) en vez de producción.");
        // Read-only probe: it prints the PAC's answer for one folio and maps it to 0, 44 or 41.
        var getuuid = new Command("getuuid",
            "SOLO LECTURA: le pregunta al PAC (getUUID) por un folio usando el XML pre-timbre de esta máquina y muestra la respuesta cruda. No toca el ledger, la BD ni el disco. Sirve como control: córralo sobre un folio que YA sabe timbrado.");
        getuuid.Add(argTipoDiag); getuuid.Add(argFolioDiag); getuuid.Add(optRfcDiag); getuuid.Add(optSandboxDiag);
        getuuid.SetHandler(async ctx =>
        {
            // The wiring check runs before any argument is read. A missing service gives 41 here,
            // not the 99 the tracking verbs use.
            if (_diagnostico is null)
            { Console.Error.WriteLine("El diagnóstico del PAC no está disponible en esta instalación."); ctx.ExitCode = 41; return; }
            var tipoRaw = ctx.ParseResult.GetValueForArgument(argTipoDiag);
            var folio = ctx.ParseResult.GetValueForArgument(argFolioDiag);
            var rfc = ctx.ParseResult.GetValueForOption(optRfcDiag);
            var sandbox = ctx.ParseResult.GetValueForOption(optSandboxDiag);
            if (!IntentarMapearTipo(tipoRaw, out var tipo))
            { Console.Error.WriteLine($"Tipo desconocido: {tipoRaw}"); ctx.ExitCode = 2; return; }
            var r = await _diagnostico
                .ConsultarGetUuidAsync(tipo, folio, rfc, sandbox, ctx.GetCancellationToken())
                .ConfigureAwait(false);
            // The header line always prints. Its byte count appears only when the service reports
            // a pre-stamp size above zero.
            var folioTxt = folio.ToString("N0", CultureInfo.InvariantCulture);
            var amb = r.EsAmbientePruebas ? "SANDBOX" : "PRODUCCIÓN";
            Console.WriteLine($"[diagnostico] {tipo} folio {folioTxt} · RFC {rfc} · ambiente {amb}"
                              + (r.BytesPreTimbre > 0 ? $" · pre-timbre {r.BytesPreTimbre:N0} bytes" : ""));
            // UuidEncontrado gives 0, PacNoReconoce gives 44, and any other state, meaning the
            // question could not be asked, gives 41 with the service's detail.
            switch (r.Estado)
            {
                case EstadoDiagnosticoGetUuid.UuidEncontrado:
                    Console.WriteLine($"[diagnostico] EL PAC SÍ LO RECONOCE — UUID={r.Uuid}");
                    ctx.ExitCode = 0;
                    break;
                case EstadoDiagnosticoGetUuid.PacNoReconoce:
                    Console.WriteLine("[diagnostico] EL PAC NO LO RECONOCE (respuesta limpia, sin UUID). Sobre un folio que usted sabe timbrado, esto significaría que la consulta no sirve como evidencia.");
                    ctx.ExitCode = 44;
                    break;
                default:
                    Console.Error.WriteLine($"[diagnostico] NO SE PUDO PREGUNTAR — {r.Detalle}");
                    ctx.ExitCode = 41;
                    break;
            }
        });

        // Groups the probes under `diagnostico`; getuuid is its only subcommand.
        var diag = new Command("diagnostico", "Sondas de solo lectura contra el PAC. No cambian el estado de ningún folio.");
        diag.AddCommand(getuuid);
        root.AddCommand(diag);

        // Groups scan, reconciliar, backfill and resolver under `recovery`.
        var recovery = new Command("recovery", "Operaciones de recovery (huérfanos PAC OK + BD falló)");
        recovery.AddCommand(scan);
        recovery.AddCommand(reconciliar);
        recovery.AddCommand(backfill);
        recovery.AddCommand(resolver);
        root.AddCommand(recovery);

        // ---- verificar ------------------------------------------------------
        // Auto-chequeo de SOLO LECTURA: confirma que esta PC lee la BD
        // (Nombres_Comerciales). No timbra ni llama al PAC.
        var verificar = new Command("verificar",
            "Auto-chequeo: confirma que esta PC lee la BD (Nombres_Comerciales). No timbra ni toca el PAC.");
        // Read-only self-check. Its message goes to stdout on success and to stderr otherwise,
        // with exit 0 or 10.
        verificar.SetHandler(async ctx =>
        {
            var r = await _autoChequeo.VerificarAsync(ctx.GetCancellationToken()).ConfigureAwait(false);
            if (r.Ok) Console.WriteLine(r.Mensaje);
            else Console.Error.WriteLine(r.Mensaje);
            ctx.ExitCode = r.Ok ? 0 : 10;
        });
        root.AddCommand(verificar);

        // Only help and version handling are added to the builder, so parse errors are not printed
        // by the library but by the loop below.
        var parser = new CommandLineBuilder(root).UseHelp().UseVersionOption().Build();

        // A help token anywhere lets a parse with errors still be invoked, so help is shown. For
        // example, `cancelar factura 5 --help` lacks the required --usuario but still prints help
        // instead of exit 2.
        var pideAyuda = args.Any(a => a == "--help" || a == "-h" || a == "-?" || a == "/h" || a == "/?");
        // True only when every token is --version. `cfdi --version` qualifies; `cfdi timbrar
        // --version` does not.
        var soloVersion = args.Length > 0 && args.All(a => a == "--version");
        var result = parser.Parse(args);
        // Outside help and version, any parse error prints each message to stderr and returns 2
        // without running a handler.
        if (!pideAyuda && !soloVersion && result.Errors.Count > 0)
        {
            foreach (var err in result.Errors)
            {
                Console.Error.WriteLine(err.Message);
            }
            return 2;
        }
        // Runs the matched handler and returns the ctx.ExitCode it set.
        return await result.InvokeAsync();
    }

    /// <summary>
    /// Shared by compact and verbose timbrar and cancelar. Timbrar prints diagnostic anchors to
    /// stderr, calls the facade, and maps the state with MapearExit. Every other action is treated
    /// as a cancellation and mapped from DesenlaceCancelacion.
    /// </summary>
    private async Task<int> Ejecutar(ComandoCli cmd, string motivo = "", string? sustituto = null)
    {
        _log.LogInformation("Ejecutando {Accion} {Tipo} {Folio} usuario={Usuario}", cmd.Accion, cmd.Tipo, cmd.Folio, cmd.Usuario);
        switch (cmd.Accion)
        {
            case AccionCli.Timbrar:
                // The sandbox anchor prints before the facade call, so it appears even when
                // stamping fails.
                if (cmd.Ambiente == AmbientePacSolicitado.ForzarSandbox)
                {
                    // Ancla literal del override sandbox.
                    Console.Error.WriteLine("[pac] ambiente=SANDBOX motivo=override-cli");
                }
                // The property pattern matches only a non-null relation and binds it for the
                // anchor line.
                if (cmd.Relacion is { } relacion)
                {
                    Console.Error.WriteLine(
                        $"[relacion] TipoRelacion={relacion.TipoRelacion} relacionadoFolio={FormatearConteo(relacion.RelacionadoFolio)}");
                }
                // No cancellation token is passed, so Ctrl+C does not reach this call through this
                // method.
                var rT = await _fachada.TimbrarAsync(cmd.Tipo, cmd.Folio, cmd.Ambiente, cmd.Relacion);
                if (rT.Estado == EstadoTimbrado.Exitoso)
                {
                    Console.WriteLine($"TIMBRADO OK — UUID={rT.Uuid}");
                }
                else
                {
                    Console.Error.WriteLine($"TIMBRADO {rT.Estado}: {rT.MensajeError}");
                    // Validation errors are listed one per line, and only when the list exists and
                    // has items.
                    if (rT.ErroresValidacion is { Count: > 0 } errs)
                    {
                        foreach (var e in errs) Console.Error.WriteLine($"  - {e}");
                    }
                    // The PAC error code prints only when it is non-empty.
                    if (!string.IsNullOrEmpty(rT.CodigoErrorPac))
                    {
                        Console.Error.WriteLine($"  CodigoErrorPac={rT.CodigoErrorPac}");
                    }
                }
                // The same state-to-code mapping is used for both success and failure, so the exit
                // code always matches the printed state.
                return MapearExit(rT.Estado);
            default:
                // Falls back to "cli" when the command carries no user. motivo and sustituto come
                // from the caller, and are "" and null on the compact path.
                var rC = await _fachada.CancelarAsync(cmd.Tipo, cmd.Folio, cmd.Usuario ?? "cli", motivo, sustituto);
                // Las anclas del motivo se imprimen siempre que haya motivo.
                if (!string.IsNullOrEmpty(rC.Motivo))
                {
                    Console.Error.WriteLine(rC.UuidSustituto is null
                        ? $"[cancelacion] motivo={rC.Motivo}"
                        : $"[cancelacion] motivo={rC.Motivo} sustituto={rC.UuidSustituto}");
                }
                // DesenlaceCancelacion.De classifies the result: Cancelada gives 0, EnProceso 43,
                // Rechazada 30, NoEnviada 10, and any other outcome 30.
                switch (DesenlaceCancelacion.De(rC))
                {
                    case TipoDesenlaceCancelacion.Cancelada:
                        // Only success goes to stdout. Every other outcome below writes to stderr.
                        Console.WriteLine($"CANCELACION OK — estatus={rC.CodigoEstatus} — {rC.Mensaje}");
                        return 0;
                    case TipoDesenlaceCancelacion.EnProceso:
                        Console.Error.WriteLine(
                            $"CANCELACION EN PROCESO — estatus={rC.CodigoEstatus} — {rC.Mensaje} — no repetir; la confirma la consulta al SAT");
                        return 43;
                    case TipoDesenlaceCancelacion.Rechazada:
                        Console.Error.WriteLine(
                            $"CANCELACION FALLO — {rC.Mensaje} — no consta si la solicitud entró; consultar el estado en el SAT antes de repetir");
                        // Rechazada and the default share 30. The message differs: this one says
                        // it is unknown whether the request arrived.
                        return 30;
                    case TipoDesenlaceCancelacion.NoEnviada:
                        // El PAC no recibió la solicitud; nada quedó en trámite.
                        Console.Error.WriteLine($"CANCELACION NO ENVIADA — {rC.Mensaje} — no se llamó al PAC; nada quedó en trámite");
                        // 10 separates "nothing was sent" from a PAC-side failure (30).
                        return 10;
                    default:
                        // Fallback for any outcome the switch does not name. It prints the status
                        // code and maps to 30.
                        Console.Error.WriteLine($"CANCELACION FALLO — estatus={rC.CodigoEstatus} — {rC.Mensaje}");
                        return 30;
                }
        }
    }

    /// <summary>
    /// Traduce el estado del timbrado a exit code: 0 timbrado, 10 falla de
    /// validación, 20 falla de sellado, 30 falla del PAC, 40 requiere revisión,
    /// 42 ya timbrado, 43 en proceso, 44 falla de persistencia; 99 el resto.
    /// </summary>
    private static int MapearExit(EstadoTimbrado estado) => estado switch
    {
        EstadoTimbrado.Exitoso => 0,
        EstadoTimbrado.FalloValidacion => 10,
        EstadoTimbrado.FalloSellado => 20,
        EstadoTimbrado.FalloPac => 30,
        EstadoTimbrado.RequiereRevision => 40,
        EstadoTimbrado.YaTimbrado => 42,
        EstadoTimbrado.EnProceso => 43,
        EstadoTimbrado.FalloPersistencia => 44,
        _ => 99,
    };

    /// <summary>
    /// Trims, lowercases with the invariant culture, and accepts the full word or its first letter.
    /// For example, " F " becomes "f" and maps to Factura. Null is treated as "" and fails.
    /// </summary>
    private static bool IntentarMapearTipo(string? raw, out TipoComprobante tipo)
    {
        switch ((raw ?? "").Trim().ToLowerInvariant())
        {
            case "factura":
            case "f":
                tipo = TipoComprobante.Factura; return true;
            case "pago":
            case "p":
                tipo = TipoComprobante.Pago; return true;
            case "traslado":
            case "t":
                tipo = TipoComprobante.Traslado; return true;
            case "documento":
            case "d":
                tipo = TipoComprobante.Documento; return true;
            default:
                // On failure the out value is only a placeholder. Every caller checks the boolean
                // and stops with exit 2 first.
                tipo = TipoComprobante.Factura; return false;
        }
    }

    // ---------------------------------------------------------------------
    // Seguimiento: `ciclo` y `retro`. No llaman al PAC.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Corre el ejecutor con la clase dada e imprime su desenlace. Exit:
    /// 0 corrida completa; 30 ninguna consulta al SAT contestó; 46 la corrida
    /// está en curso en otra instancia; 44 no corrió; 99 error.
    /// </summary>
    private async Task<int> EjecutarCicloCli(
        ClaseCicloSeguimiento clase, string? rfc,
        DateTime desde, DateTime hasta, bool forzar, CancellationToken ct)
    {
        // The verb label is derived from the class. Any class other than Ciclo prints as RETRO.
        var verbo = clase == ClaseCicloSeguimiento.Ciclo ? "CICLO" : "RETRO";
        // A missing executor gives 99 before any work, the same as the other unwired tracking
        // services.
        if (_ejecutorCiclo is null)
        {
            Console.Error.WriteLine("[ciclo] el ejecutor del ciclo no está cableado en este binario.");
            return 99;
        }

        try
        {
            // The sixth argument is passed as null; rfc null means no issuer filter was given.
            var r = await _ejecutorCiclo
                .EjecutarAsync(clase, rfc, desde, hasta, forzar, null, ct)
                .ConfigureAwait(false);
            switch (r.Desenlace)
            {
                // A run in progress in another instance (it holds the lock) maps to 46, so a
                // scheduler can tell "someone else is running" apart from "did not run" (44).
                case DesenlaceEjecucionCiclo.CicloEnCurso:
                    Console.WriteLine($"{verbo} EN CURSO — {r.Mensaje}");
                    return 46;
                // Three separate reasons the cycle did not run all collapse to 44, each printed
                // with the executor's message.
                case DesenlaceEjecucionCiclo.CicloReciente:
                case DesenlaceEjecucionCiclo.SinEmisores:
                case DesenlaceEjecucionCiclo.Deshabilitado:
                    Console.Error.WriteLine($"{verbo} NO CORRIO — {r.Mensaje}");
                    return 44;
                default:
                    // Any outcome not listed above is treated as a completed run, and its summary
                    // is assumed present.
                    var s = r.Resumen!;
                    Console.WriteLine($"{verbo} OK — revisados {FormatearConteo(s.Revisados)}, transiciones {FormatearConteo(s.Transiciones)}, " +
                                      $"adoptados {FormatearConteo(s.Adoptados)}, fallidos {FormatearConteo(s.Fallidos)}");
                    // Si el ciclo consultó y nadie respondió, un exit 0 se
                    // leería como éxito.
                    if (s.Consultados > 0 && s.Fallidos == s.Consultados)
                    {
                        // With 5 queries and 5 failures, the run exits 30. With 5 queries and 4
                        // failures, it exits 0. With 0 queries, the condition is false and it also
                        // exits 0.
                        Console.Error.WriteLine($"{verbo} FALLO — ninguna consulta al SAT contestó");
                        return 30;
                    }
                    return 0;
            }
        }
        catch (Exception ex) when (!EsCancelacionDelUsuario(ex, ct))
        {
            // Any failure other than a user cancellation of ct ends with 99. A user cancellation
            // propagates to the caller.
            Console.Error.WriteLine($"{verbo} FALLO — {ex.Message}");
            return 99;
        }
    }

    /// <summary>
    /// Invariant "N0" keeps output the same on every machine, so 1234567 prints as "1,234,567".
    /// </summary>
    private static string FormatearConteo(int n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Imprime el desenlace de un verbo de seguimiento: el éxito a stdout; el
    /// resto a stderr con el estado de la bitácora en mayúsculas.
    /// </summary>
    private static void ImprimirSeguimiento(
        string verbo, TipoComprobante tipo, int folio,
        int exit, EstadoSeguimientoCancelacion? estado, string mensaje)
    {
        // The type prints through its enum name, followed by the grouped folio.
        var tipoTxt = $"{tipo} folio {FormatearConteo(folio)}";
        // Exit 0 writes to stdout with no state word; every other code writes to stderr.
        if (exit == 0)
        {
            Console.WriteLine($"{verbo} OK — {tipoTxt} — {mensaje}");
            return;
        }
        string palabra;
        string finalTxt;
        switch (exit)
        {
            // 30 and 43 get fixed advice. Every other code gets advice based only on whether a log
            // state exists.
            case 30:
                finalTxt = " — falla de PAC/SAT/ERP; no consta si la solicitud entró: consultar el estado en el SAT antes de repetir";
                break;
            case 43:
                finalTxt = " — no repetir; la confirma la consulta al SAT";
                break;
            default:
                finalTxt = estado is null
                    ? " — no está en la bitácora de cancelaciones; recargar y revisar"
                    : " — requiere revisión";
                break;
        }
        // A null state reads SIN BITACORA. Otherwise the enum member's name is printed in upper
        // case.
        palabra = estado is null
            ? "SIN BITACORA"
            : estado.Value.ToString().ToUpperInvariant();
        Console.Error.WriteLine($"{verbo} {palabra} — {tipoTxt} — {mensaje}{finalTxt}");
    }

    /// <summary>
    /// Rechazo para el Traslado: la bitácora no cubre ese tipo, así que el
    /// verbo no aplica. Exit 44: no se llama al PAC ni se escribe nada.
    /// </summary>
    private static int NegarTraslado(string verbo, TipoComprobante tipo, int folio)
    {
        // Passing a null state with exit 44 lands in the default branch, so the line reads SIN
        // BITACORA with the no-log tail.
        ImprimirSeguimiento(verbo, tipo, folio, 44, null,
            "La bitácora de cancelaciones no cubre Traslado; este verbo no aplica. No se llamó al PAC.");
        // Returns the same 44 it printed, so the exit code and the message agree.
        return 44;
    }

    /// <summary>
    /// Cancelación cooperativa del token del CLI (Ctrl+C, apagado del host):
    /// no se trata como fallo del servicio. Solo cuenta si el token propio
    /// del CLI pidió cancelar.
    /// </summary>
    private static bool EsCancelacionDelUsuario(Exception ex, CancellationToken ct)
        => ex is OperationCanceledException && ct.IsCancellationRequested;

    /// <summary>
    /// Excepción no controlada de un servicio de seguimiento: log y stderr, exit 30.
    /// </summary>
    private int ImprimirFalloInesperado(
        string verbo, TipoComprobante tipo, int folio, Exception ex)
    {
        // The full exception goes to the log; the console shows only its message.
        _log.LogError(ex, "{Verbo} {Tipo} {Folio}: excepción no controlada del servicio.", verbo, tipo, folio);
        Console.Error.WriteLine(
            $"{verbo} FALLO — {tipo} folio {FormatearConteo(folio)} — {ex.Message} — no consta si la solicitud entró; " +
            "consultar el estado en el SAT antes de repetir");
        // Same code as a PAC failure, so callers treat it as "don't know whether it took effect".
        return 30;
    }
}
