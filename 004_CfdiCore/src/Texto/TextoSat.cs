using System.Text;

namespace Cfdi.Core.Texto;

/// <summary>
/// Normaliza texto libre antes de firmar o timbrar.
/// </summary>
public static class TextoSat
{
    /// <summary>
    /// Colapsa espacios/saltos/tabs en uno solo, quita los de los extremos y convierte
    /// comillas tipográficas en rectas.
    /// </summary>
    public static string NormalizarTextoLibre(string valor)
    {
        ArgumentNullException.ThrowIfNull(valor);
        if (valor.Length == 0)
            return valor;

        var salida = new StringBuilder(valor.Length);
        var espacioPendiente = false;
        foreach (var caracter in valor)
        {
            // Control characters count as whitespace, so tabs and line breaks collapse too; for
            // example "a\r\n\tb" becomes "a b".
            var esEspacio = char.IsControl(caracter) || char.IsWhiteSpace(caracter);
            if (esEspacio)
            {
                // Whitespace before the first kept character is dropped. Later runs become one
                // pending space, written only when another character follows, so trailing
                // whitespace disappears.
                if (salida.Length > 0)
                    espacioPendiente = true;
                continue;
            }

            var normalizado = caracter switch
            {
                '`' or '´' or 'ʼ' or '‘' or '’' or '′' => '\'',
                '“' or '”' or '″' => '"',
                _ => caracter
            };

            if (espacioPendiente)
            {
                salida.Append(' ');
                espacioPendiente = false;
            }

            salida.Append(normalizado);
        }
        return salida.ToString();
    }

    /// <summary>Igual que <see cref="NormalizarTextoLibre"/>, preservando un null real.</summary>
    public static string? NormalizarOpcional(string? valor)
        => valor is null ? null : NormalizarTextoLibre(valor);
}
