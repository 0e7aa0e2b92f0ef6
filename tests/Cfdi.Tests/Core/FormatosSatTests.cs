/*
 * Checks the SAT formatters under a Mexican Spanish thread culture, so the outputs show they do
 * not follow the current culture.
 */
using Cfdi.Core.Builders;

namespace Cfdi.Tests.Core;

public class FormatosSatTests
{
    [Fact]
    public void Redondea_al_alejarse_de_cero_y_escribe_en_cultura_invariante()
    {
        var anterior = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-MX");
        try
        {
            // Midpoints round away from zero: 10.125 becomes 10.13, not the 10.12 that banker's
            // rounding would give, and the negative case mirrors it.
            Assert.Equal("10.13", FormatosSat.Monto(10.125m));
            Assert.Equal("-10.13", FormatosSat.Monto(-10.125m));
            Assert.Equal("0.160000", FormatosSat.Tasa(0.16m));
            // Exchange rates drop trailing zeros but are cut to six decimals, so 17.1234565 rounds
            // to 17.123457.
            Assert.Equal("1", FormatosSat.TipoCambio(1m));
            Assert.Equal("17.123457", FormatosSat.TipoCambio(17.1234565m));
            Assert.Equal("2.5000", FormatosSat.Decimal(2.5m, 4));
            // A decimal count of 0 still yields six places here.
            Assert.Equal("137.931034", FormatosSat.Decimal(137.9310344827m, 0));
            Assert.Equal("2024-03-01T09:05:07", FormatosSat.Fecha(new DateTime(2024, 3, 1, 9, 5, 7)));
        }
        finally
        {
            // Restoring the culture in finally keeps it from leaking into other tests on the same
            // thread.
            Thread.CurrentThread.CurrentCulture = anterior;
        }
    }
}
