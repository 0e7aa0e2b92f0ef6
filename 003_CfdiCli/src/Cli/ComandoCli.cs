using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
using Cfdi.Core.Servicios;

namespace Cfdi.Cli.Cli;

/// Comando resuelto a partir del parseo CLI. Inmutable, sin I/O ni DI: el proceso sólo
/// traduce los argumentos y delega en <see cref="IOrquestadorFacturacion"/>.
/// Acepta dos estilos equivalentes:
///   Largo:   «timbrar --tipo F --folio 960» / «timbrar-nomina --folio 957 --ambiente SANDBOX»
///            / «cancelar --tipo F --folio 930 --usuario 1001» / «reenviar --tipo F [--folio 930]»
///   Corto:   «F,<folio>» / «P,<folio>» / «T,<folio>» / «D,<folio>»   (timbrar)
///            «XF,<folio>,<usuario>» / «XP,…» / «XT,…» / «XD,…»         (cancelar)
/// El modo corto es un atajo de teclado estilo código postal: una letra + folio (+ usuario
/// para cancelar) — útil para llamarlo desde otras aplicaciones sin recordar la sintaxis
/// del modo largo. Detectado mediante presencia de coma en el único argumento posicional.
public sealed record ComandoCli(
    AccionCli Accion,
    TipoComprobante Tipo,
    int Folio,
    string? Usuario = null,
    AmbientePacSolicitado Ambiente = AmbientePacSolicitado.Auto,
    RelacionSolicitada? Relacion = null);
