namespace Cfdi.Core.Rules.Helpers;

/// <summary>
/// Escala significativa de un decimal: los decimales fraccionarios que quedan tras
/// recortar los ceros finales de la mantisa interna de .NET.
/// </summary>
internal static class DecimalScale
{
    /// <summary>
    /// Devuelve la cantidad de decimales fraccionarios realmente presentes en el valor.
    /// Ej.: 150.00 → 0; 150.30 → 1; 960.333333 → 6; 1000.0000001 → 7.
    ///
    /// Se lee la escala de <see cref="decimal.GetBits(decimal)"/> y se recortan los ceros finales
    /// dividiendo la mantisa entera por 10 mientras el residuo sea cero.
    /// </summary>
    public static int ScaleSignificativo(decimal valor)
    {
        // Bits 16–23 of the fourth element hold the scale (0–28). The mask takes the low 7 bits of
        // that byte.
        var bits = decimal.GetBits(valor);
        int maxScaleRaw = (bits[3] >> 16) & 0x7F;
        // An integer-scaled value has no fractional digits at all.
        if (maxScaleRaw == 0) return 0;

        uint low = (uint)bits[0];
        uint mid = (uint)bits[1];
        uint hi = (uint)bits[2];

        // Mantisa cero → 0 decimales efectivos (ej. 0.00).
        if (low == 0u && mid == 0u && hi == 0u) return 0;

        // Each successful division by 10 removes one trailing zero. For example, 150.30 (mantissa
        // 15030, scale 2) becomes 1503 with scale 1.
        int scale = maxScaleRaw;
        while (scale > 0 && DivideMantissaPorDiezSiResiduoCero(ref low, ref mid, ref hi))
            scale--;

        return scale;
    }

    /// <summary>
    /// Long division of the 96-bit mantissa, from the high word down. Each step carries the
    /// remainder into the next 32 bits. The mantissa is changed only when the final remainder is
    /// zero.
    /// </summary>
    private static bool DivideMantissaPorDiezSiResiduoCero(ref uint low, ref uint mid, ref uint hi)
    {
        const ulong divisor = 10UL;

        ulong v = hi;
        uint q2 = (uint)(v / divisor);
        ulong r = v % divisor;

        v = (r << 32) | mid;
        uint q1 = (uint)(v / divisor);
        r = v % divisor;

        v = (r << 32) | low;
        uint q0 = (uint)(v / divisor);
        r = v % divisor;

        if (r != 0) return false;

        low = q0;
        mid = q1;
        hi = q2;
        return true;
    }
}
