using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

/// <summary>
/// El mérito probatorio de re-buscar un trámite de cancelación ante el SAT, decidido con datos ya a mano
/// (la bitácora y la consulta de estado) y sin tocar la red ni el PAC: una regla pura, para poder
/// probarla entera sin host ni conexión.
/// </summary>
/// <remarks>
/// No confunde dos cosas opuestas. La estancia del seguimiento en <c>NoEncontrada</c> suma un ciclo
/// hacia <c>ExposicionLegal</c> aun cuando el SAT encuentra el comprobante, porque el trámite no
/// arrancó nunca y no hay evidencia de que el cliente la esté recibiendo. Pero <b>esta</b> regla procede
/// en exactamente ese estado: el comprobante sigue vigente, no encontrarlo significa que el PAC todavía
/// no alcanzó a reportarlo, y volver a pedir es justamente el remedio. Reusar la marca de estancia acá
/// bloquearía la re-solicitud para un comprobante que acaba de ser aceptado.
///
/// Y tampoco sustituye a <c>MaquinaEstadoCancelacion.Transicionar</c>, que decide el estado del
/// seguimiento dentro del ciclo monitoreado; acá el trámite en curso, o que el receptor lo haya
/// rechazado, es justamente la condición para pedir de nuevo.
/// </remarks>
public static class ReglaResolicitudCancelacion
{
    private const string RemiteAConfirmar = "El SAT ya tiene este comprobante cancelado: use «Confirmar cancelación» para traer el acuse y asentarlo en el ERP.";

    /// <summary>
    /// Estados de seguimiento agrupados por lo que habilitan. No una clasificación paralela arbitraria:
    /// cada grupo responde a una pregunta concreta, "¿ya está cerrado?" y "¿querría el SAT una solicitud
    /// nueva?", y cualquier estado nuevo que se agregue obliga a decidir a cuál grupo pertenece.
    /// </summary>
    private enum AlcanceEstado
    {
        /// <summary>Confirmada o Abandonada: el caso se cerró. No se vuelve a pedir nada.</summary>
        Cerrada,
        /// <summary>El SAT ya dio acuse: lo que corresponde es traerlo y asentarlo, no duplicar el trámite.</summary>
        RemiteAConfirmar,
        /// <summary>Todavía no baja o no cierra: volver a pedirla es precisamente el remedio.</summary>
        Abierta,
    }

    /// <summary>
    /// Revisión completa del comprobante contra los datos que guarda la bitácora y contra el estado vivo
    /// del SAT. Primero se aplica <see cref="DecidirSinConsultar"/>; solo si procede se mira la consulta
    /// al SAT.
    /// </summary>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="ArgumentOutOfRangeException">
    /// El estado de seguimiento y el del SAT dejan de ser reconocidos, para que un valor nuevo falle de
    /// entrada y se decida qué significa la re-solicitud en esa combinación.
    /// </exception>
    public static DecisionResolicitud Decidir(
        EstadoSeguimientoCancelacion actual,
        Cfdi.Core.Sat.EstadoSatCfdi satEnVivo,
        string uuid,
        string rfcEmisor,
        string rfcReceptor,
        decimal? total)
    {
        // Only the live status is checked here; the tracking state and the invoice fields are
        // validated by DecidirSinConsultar, so a null or blank uuid gives a refusal message, not
        // an exception.
        ArgumentNullException.ThrowIfNull(satEnVivo);

        // The offline checks run first, so a closed case or missing data returns the same answer
        // whatever the live status says, and an unknown tracking state throws before the live
        // status is read.
        DecisionResolicitud porEstado = DecidirSinConsultar(actual, uuid, rfcEmisor, rfcReceptor, total);
        if (!porEstado.Procede)
        {
            return porEstado;
        }

        // Each branch returns or throws, so every outcome for a case that passed the offline
        // checks is decided here.
        switch (satEnVivo.Estado)
        {
            // The authority already shows it cancelled. Resubmitting would duplicate a finished
            // procedure, so the user is sent to the confirm flow instead.
            case Cfdi.Core.Sat.EstadoSat.Cancelado:
                return new DecisionResolicitud(false, null,
                    RemiteAConfirmar);

            case Cfdi.Core.Sat.EstadoSat.NoEncontrado:
                // Hubo consulta real y el SAT no encuentra el comprobante: pedirle la cancelación de un
                // CFDI que no responde es justamente lo que vuelve insostenible el argumento en la
                // revisión. Hace falta una mirada humana antes, no la repetición automática del ciclo.
                return new DecisionResolicitud(false, null,
                    "El SAT no encuentra este comprobante con los datos registrados; requiere revisión manual antes de volver a pedir la cancelación.");

            // Vigente always proceeds. The ternary only picks the warning and explanation, and an
            // in-progress request is tested before a rejected one, so a status containing both
            // phrases is reported as in progress.
            case Cfdi.Core.Sat.EstadoSat.Vigente:
                // Se decide DESPUÉS de mirar el estado guardado y los datos: "faltan datos" o "el
                // comprobante ya está cerrado" responde lo mismo consultando o no.
                // Las tres ramas siguientes proceden, pero no por la misma razón: la primera con la
                // solicitud anterior todavía en proceso; la segunda porque el receptor la rechazó.
                // El mensaje no afirma «nada en curso» cuando sí lo hay.
                return HayTramiteVivo(satEnVivo)
                    ? new DecisionResolicitud(true, "Ya hay una solicitud de cancelación viva ante el SAT: volver a pedirla la duplica. Si al receptor le queda plazo para responder, conviene esperar.",
                        "El SAT tiene el comprobante vigente con una solicitud de cancelación en proceso.")
                    : Cfdi.Core.Sat.ComparadorEstatusSat.Contiene(satEnVivo.EstatusCancelacion, "Solicitud rechazada")
                    ? new DecisionResolicitud(true, "El receptor rechazó la cancelación. Volver a pedir lo mismo probablemente se rechace otra vez; el camino normal es acordarlo con el receptor o refacturar con sustitución (motivo 01).",
                        "El SAT tiene el comprobante vigente y la solicitud anterior fue rechazada por el receptor.")
                    : new DecisionResolicitud(true, null,
                        "El SAT tiene el comprobante vigente y sin trámite de cancelación en curso.");

            // A new value of the authority's status enum fails here instead of silently allowing
            // or blocking a resubmission.
            default:
                throw new ArgumentOutOfRangeException(nameof(satEnVivo),
                    satEnVivo.Estado, "Estado SAT desconocido para la re-solicitud de cancelación.");
        }
    }

    /// <summary>
    /// La parte de la regla que sale del estado guardado y de los datos, sin consultar nada: el primer
    /// gate del recorrido, antes de pegarle al SAT. Por separado de <see cref="Decidir"/> para que la
    /// consulta no se encienda por un caso que igual queda en no.
    /// </summary>
    public static DecisionResolicitud DecidirSinConsultar(
        EstadoSeguimientoCancelacion actual,
        string uuid,
        string rfcEmisor,
        string rfcReceptor,
        decimal? total)
    {
        // ClasificarAlcance throws on an unknown tracking state, so that case never reaches the
        // field checks.
        AlcanceEstado alcance = ClasificarAlcance(actual);

        // Confirmada and Abandonada both end here; a closed case is never reopened by a
        // resubmission.
        if (alcance is AlcanceEstado.Cerrada)
        {
            return new DecisionResolicitud(false, null,
                $"El seguimiento de este comprobante ya está cerrado; no se vuelve a pedir la cancelación.");
        }

        // Confirmable shares its message with the live Cancelado branch, so both routes give the
        // same advice.
        if (alcance is AlcanceEstado.RemiteAConfirmar)
        {
            return new DecisionResolicitud(false, null, RemiteAConfirmar);
        }

        // Every missing field is collected before returning, so the user sees them all in one
        // message instead of fixing one per attempt.
        List<string> faltantes = CamposFaltantes(uuid, rfcEmisor, rfcReceptor, total);
        if (faltantes.Count > 0)
        {
            return new DecisionResolicitud(false, null, DescribirFaltantes(faltantes));
        }

        // El UUID tiene que parsear como Guid en formato D: con cualquier otra cosa el PAC no puede
        // armar la petición.
        if (!Guid.TryParseExact(uuid.Trim(), "D", out _))
        {
            // The trimmed value is shown, because that is what was tested; surrounding spaces
            // alone do not fail the check.
            return new DecisionResolicitud(false, null,
                $"El UUID «{uuid.Trim()}» no tiene formato de UUID válido (deben ser 32 dígitos hexadecimales agrupados 8-4-4-4-12 con guiones): el PAC no puede armar la petición de cancelación. Requiere revisión manual del XML timbrado.");
        }

        // Proceeding here only means the live query is worth making. Decidir still has to look at
        // the authority's status.
        return new DecisionResolicitud(true, null, "Se puede consultar el estado del comprobante en el SAT.");
    }

    /// <summary>
    /// Agrupa los estados de la bitácora por lo que habilitan, para no listarlos caso por caso en cada
    /// decisión: agregar uno obliga a clasificarlo una sola vez, y si queda sin clasificar
    /// el <see langword="switch"/> falla en lugar de asumir.
    /// </summary>
    private static AlcanceEstado ClasificarAlcance(EstadoSeguimientoCancelacion estado) => estado switch
    {
        EstadoSeguimientoCancelacion.Confirmada => AlcanceEstado.Cerrada,
        EstadoSeguimientoCancelacion.Abandonada => AlcanceEstado.Cerrada,
        EstadoSeguimientoCancelacion.Confirmable => AlcanceEstado.RemiteAConfirmar,
        EstadoSeguimientoCancelacion.Solicitada => AlcanceEstado.Abierta,
        EstadoSeguimientoCancelacion.EnProceso => AlcanceEstado.Abierta,
        EstadoSeguimientoCancelacion.Rechazada => AlcanceEstado.Abierta,
        EstadoSeguimientoCancelacion.NoEncontrada => AlcanceEstado.Abierta,
        EstadoSeguimientoCancelacion.ExposicionLegal => AlcanceEstado.Abierta,
        _ => throw new ArgumentOutOfRangeException(nameof(estado), estado,
            "Estado de seguimiento desconocido para la re-solicitud de cancelación."),
    };

    /// <summary>
    /// Dice si hay un trámite de cancelación ante el SAT ahora mismo: el comprobante vigente con el
    /// estatus de la solicitud en «En proceso». Es la condición de «procede con reserva», y la usan la
    /// propia regla y el resolicitante, que no recalculan el estado del comprobante por su cuenta.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="satEnVivo"/> es <see langword="null"/>.</exception>
    public static bool HayTramiteVivo(Cfdi.Core.Sat.EstadoSatCfdi satEnVivo)
    {
        ArgumentNullException.ThrowIfNull(satEnVivo);
        // Only a Vigente invoice can have a live procedure; an "En proceso" status on any other
        // state returns false.
        return satEnVivo.Estado == Cfdi.Core.Sat.EstadoSat.Vigente
            && Cfdi.Core.Sat.ComparadorEstatusSat.Contiene(
                satEnVivo.EstatusCancelacion, "En proceso");
    }

    private static List<string> CamposFaltantes(string uuid, string rfcEmisor, string rfcReceptor, decimal? total)
    {
        var faltantes = new List<string>();
        if (string.IsNullOrWhiteSpace(uuid)) faltantes.Add("el UUID");
        if (string.IsNullOrWhiteSpace(rfcEmisor)) faltantes.Add("el RFC del emisor");
        if (string.IsNullOrWhiteSpace(rfcReceptor)) faltantes.Add("el RFC del receptor");
        if (total is null) faltantes.Add("el total del comprobante");
        return faltantes;
    }

    private static string DescribirFaltantes(IReadOnlyList<string> campos)
    {
        // Singular or plural verb: one field gives "Falta X"; three give "Faltan A, B y C".
        string verbo = campos.Count == 1 ? "Falta" : "Faltan";
        string lista = campos.Count == 1
            ? campos[0]
            : string.Join(", ", campos.Take(campos.Count - 1)) + " y " + campos[^1];

        return $"{verbo} {lista}: el PAC no puede armar la petición de cancelación. Requiere revisión manual del XML timbrado.";
    }
}

/// <summary>
/// La decisión de la regla: si la re-solicitud procede, y el texto que se le muestra al usuario en ambos
/// casos. Accesible entre ensamblados, igual que <see cref="RelacionSolicitada"/>.
/// </summary>
/// <param name="Procede">Si ahora tiene sentido volver a pedir la cancelación ante el SAT.</param>
/// <param name="Advertencia">Matiz informativo cuando sí procede pero hay una reserva que advertir; si no hay, no aparece.</param>
/// <param name="Explicacion">Razón que se le muestra al usuario cuando no procede; en el otro caso, qué confirma el SAT antes de pedir de nuevo.</param>
public sealed record DecisionResolicitud(bool Procede, string? Advertencia, string Explicacion);
