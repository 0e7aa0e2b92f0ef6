using System.Globalization;

namespace Cfdi.Core.Builders;

/// <summary>
/// Formatos de texto que el SAT exige en los atributos del CFDI, siempre en cultura invariante:
/// el texto que se escribe es el mismo sobre el que se calculan la cadena original y el sello.
/// </summary>
public static class FormatosSat
{
    /// <summary>Fecha local sin zona: <c>yyyy-MM-ddTHH:mm:ss</c>.</summary>
    public static string Fecha(DateTime fecha)
        => fecha.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Importe con dos decimales, redondeo al alejarse de cero (10.125 → "10.13").</summary>
    public static string Monto(decimal valor) => Decimal(valor, 2);

    /// <summary>Tipo de cambio con hasta seis decimales, sin ceros a la derecha (1 → "1").</summary>
    public static string TipoCambio(decimal valor)
        => Math.Round(valor, 6, MidpointRounding.AwayFromZero).ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>Tasa o cuota con seis decimales, como en c_TasaOCuota (0.16 → "0.160000").</summary>
    public static string Tasa(decimal valor) => Decimal(valor, 6);

    /// <summary>
    /// El valor con exactamente <paramref name="decimales"/> decimales; con 0, con los que traiga
    /// hasta el máximo de seis que admite el SAT y sin ceros a la derecha.
    /// </summary>
    public static string Decimal(decimal valor, int decimales)
        => decimales <= 0
            ? TipoCambio(valor)
            : Math.Round(valor, decimales, MidpointRounding.AwayFromZero)
                .ToString("F" + decimales.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
}
