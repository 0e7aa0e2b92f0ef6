using System;

namespace Cfdi.Core.Modelo
{
    /// <summary>
    /// Representa el seguimiento persistido de una cancelacion de CFDI para un comprobante identificado por
    /// <see cref="Tipo"/>, <see cref="Folio"/>, <see cref="RfcEmisor"/>, <see cref="RfcReceptor"/>, <see cref="Uuid"/> y
    /// <see cref="Total"/>.
    /// <para>
    /// Las propiedades con prefijo <c>Sat*</c> capturan respuestas del SAT. Las
    /// propiedades sin ese prefijo cubren el lado local del flujo (ciclo de vida del seguimiento, marcas de
    /// programación de consulta y de intentos de confirmación, así como el último error local) y el registro
    /// del acuse.
    /// </para>
    /// </summary>
    public sealed partial record SeguimientoCancelacion(
        TipoComprobante Tipo,
        int Folio,
        string Uuid,
        string RfcEmisor,
        string RfcReceptor,
        decimal? Total,
        EstadoSeguimientoCancelacion Estado,
        OrigenSeguimiento Origen,
        string? Motivo,
        string? FolioSustituto,
        int? UsuarioSolicito,
        DateTime? SolicitadaUtc,
        DateTime? PlazoLimiteUtc,
        string? SatEstado,
        string? SatEstatusCancelacion,
        string? SatEsCancelable,
        string? SatCodigoEstatus,
        DateTime? UltimaConsultaUtc,
        int Consultas,
        int ConsultasFallidas,
        DateTime? ConfirmadaUtc,
        int? UsuarioConfirmo,
        bool AcusePersistido,
        string? Nota,
        int IntentosConfirmacionFallidos = 0,
        string? UltimoError = null,
        DateTime? UltimoErrorUtc = null);

    /// <summary>
    /// Mapeo cerrado entre <see cref="EstadoSeguimientoCancelacion"/> y los textos persistidos en
    /// <c>Facturacion.COMPROBANTES_SEGUIMIENTO.ESTADO</c>. Codificado de forma explicita con <see langword="switch"/>
    /// exhaustivo; no usa reflexion ni reglas mecanicas tipo <c>.ToUpperInvariant()</c>, de modo que agregar un nuevo
    /// miembro al enum exige tocar este mapeo.
    /// </summary>
    public static class MapeoEstadoSeguimiento
    {
        /// <summary>
        /// Any enum value without an arm throws instead of producing a text. This includes a new
        /// member added to the enum and an integer cast to the enum. Changing a text here changes
        /// what gets persisted, so DesdeTexto and existing stored rows must change with it.
        /// </summary>
        public static string ATexto(EstadoSeguimientoCancelacion estado) => estado switch
        {
            EstadoSeguimientoCancelacion.Solicitada => "SOLICITADA",
            EstadoSeguimientoCancelacion.EnProceso => "EN_PROCESO",
            EstadoSeguimientoCancelacion.Confirmable => "CONFIRMABLE",
            EstadoSeguimientoCancelacion.Confirmada => "CONFIRMADA",
            EstadoSeguimientoCancelacion.Rechazada => "RECHAZADA",
            EstadoSeguimientoCancelacion.NoEncontrada => "NO_ENCONTRADA",
            EstadoSeguimientoCancelacion.ExposicionLegal => "EXPOSICION_LEGAL",
            EstadoSeguimientoCancelacion.Abandonada => "ABANDONADA",
            _ => throw new ArgumentOutOfRangeException(nameof(estado), estado, "Estado de seguimiento desconocido.")
        };

        /// <summary>
        /// Matching is exact and case-sensitive, with no trimming. Lowercase text, text with
        /// surrounding spaces, an empty string or null falls to the last arm and throws. A stored
        /// value must therefore be written exactly as ATexto produces it, and every text here must
        /// stay identical to its counterpart in ATexto, or rows saved earlier can no longer be read
        /// back.
        /// </summary>
        public static EstadoSeguimientoCancelacion DesdeTexto(string texto) => texto switch
        {
            "SOLICITADA" => EstadoSeguimientoCancelacion.Solicitada,
            "EN_PROCESO" => EstadoSeguimientoCancelacion.EnProceso,
            "CONFIRMABLE" => EstadoSeguimientoCancelacion.Confirmable,
            "CONFIRMADA" => EstadoSeguimientoCancelacion.Confirmada,
            "RECHAZADA" => EstadoSeguimientoCancelacion.Rechazada,
            "NO_ENCONTRADA" => EstadoSeguimientoCancelacion.NoEncontrada,
            "EXPOSICION_LEGAL" => EstadoSeguimientoCancelacion.ExposicionLegal,
            "ABANDONADA" => EstadoSeguimientoCancelacion.Abandonada,
            _ => throw new ArgumentOutOfRangeException(nameof(texto), texto, "Texto de estado de seguimiento desconocido.")
        };
    }

    /// <summary>
    /// Mapeo cerrado entre <see cref="OrigenSeguimiento"/> y los textos persistidos en
    /// <c>Facturacion.COMPROBANTES_SEGUIMIENTO.ORIGEN</c>. Los textos son mayusculas estables:
    /// <c>V2</c>, <c>ADOPTADA</c>, <c>RETRO</c>.
    /// </summary>
    public static class MapeoOrigenSeguimiento
    {
        /// <summary>
        /// Undefined or new enum values throw rather than persist. Renaming an enum member leaves
        /// its stored text unchanged, but changing a text here breaks reading rows already saved
        /// with the old text.
        /// </summary>
        public static string ATexto(OrigenSeguimiento origen) => origen switch
        {
            OrigenSeguimiento.V2 => "V2",
            OrigenSeguimiento.Adoptada => "ADOPTADA",
            OrigenSeguimiento.Retro => "RETRO",
            _ => throw new ArgumentOutOfRangeException(nameof(origen), origen, "Origen de seguimiento desconocido.")
        };

        /// <summary>
        /// Same rules as the state mapping: the comparison is case-sensitive, with no trimming.
        /// Null, empty or unknown text throws ArgumentOutOfRangeException. Texts must match
        /// MapeoOrigenSeguimiento.ATexto one for one.
        /// </summary>
        public static OrigenSeguimiento DesdeTexto(string texto) => texto switch
        {
            "V2" => OrigenSeguimiento.V2,
            "ADOPTADA" => OrigenSeguimiento.Adoptada,
            "RETRO" => OrigenSeguimiento.Retro,
            _ => throw new ArgumentOutOfRangeException(nameof(texto), texto, "Texto de origen de seguimiento desconocido.")
        };
    }
}
