namespace Cfdi.Core.Sat;

/// <summary>
/// Traduce <see cref="EstadoSat"/> al texto canónico que los clientes
/// exponen como <c>EstadoSAT</c>.
/// </summary>
public static class MapeoEstadoSat
{
    /// <summary>
    /// NoEncontrado maps to the two-word "No Encontrado". Any value outside the enum throws instead
    /// of producing text.
    /// </summary>
    public static string ATexto(EstadoSat estado) => estado switch
    {
        EstadoSat.Vigente => "Vigente",
        EstadoSat.Cancelado => "Cancelado",
        EstadoSat.NoEncontrado => "No Encontrado",
        _ => throw new ArgumentOutOfRangeException(nameof(estado), estado, "Estado SAT desconocido."),
    };
}
