namespace Cfdi.Core.Rules.Helpers;

/// <summary>
/// Aritmética de pagos CFDI 4.0: Monto × TipoCambio → MXN, truncamiento a decimales de moneda,
/// y límites de comparación para importes.
/// A diferencia de <see cref="ConversionMonedaMxn"/>, estos helpers operan sobre valores decimales
/// ya resueltos (el Monto o ImpPagado del XML), sin necesidad de importar tipos del XML.
/// </summary>
internal static class ConversionMonedaPago
{
    /// <summary>
    /// Suma de (Monto × TipoCambioP) para cada pago, redondeada a 2 decimales.
    /// <paramref name="pagos"/>: par (monto, tipoCambioP) por cada elemento.
    /// </summary>
    public static decimal SumaMontoConvertidoMxn(IEnumerable<(decimal Monto, decimal TipoCambioP)> pagos)
    {
        // A null sequence counts as zero. The sum is rounded once, not per item. For example,
        // 10.005 × 1 + 0.001 × 1 = 10.006, which rounds to 10.01.
        if (pagos is null) return 0.00m;
        return decimal.Round(pagos.Sum(p => p.Monto * p.TipoCambioP), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Convierte un ImpPagado (en MonedaDR) a MonedaP: ImpPagado / EquivalenciaDR.
    /// No redondea por sí mismo; el llamador trunca la suma final a los decimales de MonedaP.
    /// </summary>
    public static bool TryConvertirImpPagadoAMonedaP(decimal impPagado, decimal? equivalenciaDr, out decimal convertido)
    {
        // Guards against dividing by zero and against a negative equivalence flipping the sign.
        if (equivalenciaDr is null or <= 0m)
        {
            convertido = 0m;
            return false;
        }

        // No rounding here. For example, 100 / 3 keeps the full decimal precision.
        convertido = impPagado / equivalenciaDr.Value;
        return true;
    }

    /// <summary>
    /// Suma los ImpPagado (cada uno = ImpPagado / EquivalenciaDR) y trunca el resultado
    /// a los decimales de MonedaP. Esta suma NO se redondea antes de truncar, distinto
    /// de la suma de Monto que sí se redondea.
    /// </summary>
    public static bool SumaImpPagadoConvertidoTruncado(
        IEnumerable<(decimal ImpPagado, decimal? EquivalenciaDR)> importes,
        int decimalesMonedaP,
        out decimal sumaConvertidaTruncada)
    {
        // A null sequence fails rather than yielding zero, unlike SumaMontoConvertidoMxn.
        if (importes is null)
        {
            sumaConvertidaTruncada = 0m;
            return false;
        }

        decimal acumulado = 0m;
        foreach (var (impPagado, equivalencia) in importes)
        {
            // One missing or non-positive EquivalenciaDR fails the whole sum.
            if (!TryConvertirImpPagadoAMonedaP(impPagado, equivalencia, out var convertido))
            {
                sumaConvertidaTruncada = 0m;
                return false;
            }
            acumulado += convertido;
        }

        // Truncation happens only after summing. For example, 33.3333 + 33.3333 = 66.6666, which
        // becomes 66.66 at 2 decimals, whereas per-item truncation would also give 66.66 but can
        // differ at other values.
        sumaConvertidaTruncada = Truncar(acumulado, decimalesMonedaP);
        return true;
    }

    /// <summary>
    /// Calcula los límites permitidos del ImporteTotal a partir del ImpPagado y la EquivalenciaDR:
    ///   magnitud = ImpPagado / EquivalenciaDR × EquivalenciaDR
    ///   inferior = magnitud truncada (hacia cero) a decimalesMonedaDr
    ///   superior = magnitud redondeada (AwayFromZero) a decimalesMonedaDr
    /// Devuelve false si EquivalenciaDR falta o no es positiva.
    /// </summary>
    public static bool TryCalcularLimitesMargen(
        decimal impPagado,
        decimal? equivalenciaDr,
        int decimalesMonedaDr,
        out decimal inferior,
        out decimal superior)
    {
        // Without a positive equivalence there are no limits, and both outputs are 0.
        if (equivalenciaDr is null or <= 0m)
        {
            inferior = 0m;
            superior = 0m;
            return false;
        }

        // Dividing and then multiplying reproduces impPagado up to decimal division precision.
        // That residue is what separates inferior from superior. For example, 10 / 3 × 3 =
        // 9.9999…9, giving inferior 9.99 and superior 10.00 at 2 decimals.
        var magnitud = impPagado / equivalenciaDr.Value * equivalenciaDr.Value;
        inferior = Truncar(magnitud, decimalesMonedaDr);
        superior = decimal.Round(magnitud, decimalesMonedaDr, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// Trunca a N decimales (sin redondear).
    /// </summary>
    private static decimal Truncar(decimal valor, int decimales)
    {
        // Negative decimals are treated as zero, which truncates to an integer.
        if (decimales < 0) decimales = 0;

        // The common scales use constants; larger ones are built by repeated multiplication.
        var factor = decimales switch
        {
            0 => 1m,
            1 => 10m,
            2 => 100m,
            3 => 1000m,
            4 => 10000m,
            5 => 100000m,
            6 => 1000000m,
            _ => DecimalPow10(decimales)
        };

        // Math.Truncate moves toward zero, so -1.239 becomes -1.23 at 2 decimals.
        return Math.Truncate(valor * factor) / factor;
    }

    private static decimal DecimalPow10(int n)
    {
        decimal r = 1m;
        for (int i = 0; i < n; i++) r *= 10m;
        return r;
    }
}
