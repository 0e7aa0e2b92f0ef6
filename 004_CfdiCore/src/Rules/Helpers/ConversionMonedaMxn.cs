/*
 * Converts an amount to MXN. MXN is taken unchanged, XXX is never converted, and any other
 * currency needs a positive exchange rate. TryAMxn returns the converted total, and FactorMxn
 * returns the factor itself, or null wherever TryAMxn would return false.
 */
namespace Cfdi.Core.Rules.Helpers;

/// <summary>
/// Conversión a moneda nacional (MXN) para validaciones del SAT.
/// </summary>
internal static class ConversionMonedaMxn
{
    public static bool TryAMxn(decimal total, string moneda, decimal? tipoCambio, out decimal totalMxn)
    {
        if (string.Equals(moneda, "MXN", StringComparison.OrdinalIgnoreCase))
        {
            totalMxn = total;
            return true;
        }

        if (string.Equals(moneda, "XXX", StringComparison.OrdinalIgnoreCase))
        {
            totalMxn = 0m;
            return false;
        }

        // Example: 100 USD at a rate of 17.5 gives 1750; a null, zero or negative rate gives false
        // and 0.
        if (tipoCambio is > 0m)
        {
            totalMxn = total * tipoCambio.Value;
            return true;
        }

        totalMxn = 0m;
        return false;
    }

    public static decimal? FactorMxn(string moneda, decimal? tipoCambio)
    {
        if (string.Equals(moneda, "MXN", StringComparison.OrdinalIgnoreCase))
            return 1m;
        if (string.Equals(moneda, "XXX", StringComparison.OrdinalIgnoreCase))
            return null;
        if (tipoCambio is > 0m)
            return tipoCambio.Value;
        return null;
    }
}
