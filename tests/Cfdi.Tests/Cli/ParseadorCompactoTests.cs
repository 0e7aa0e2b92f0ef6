/*
 * Checks ParseadorCompacto.IntentarParsear on the comma tokens. A kind letter is followed by a
 * folio, X in front means cancel with a user, and "pruebas" as the third field forces sandbox. Bad
 * tokens return false with a non-empty error.
 */
using Cfdi.Cli.Cli;
using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;

namespace Cfdi.Tests.Cli;

public class ParseadorCompactoTests
{
    [Theory]
    [InlineData("F,960", AccionCli.Timbrar, TipoComprobante.Factura, 960, null, AmbientePacSolicitado.Auto)]
    [InlineData("d,12,pruebas", AccionCli.Timbrar, TipoComprobante.Documento, 12, null, AmbientePacSolicitado.ForzarSandbox)]
    [InlineData("XT,930,1019", AccionCli.Cancelar, TipoComprobante.Traslado, 930, "1019", AmbientePacSolicitado.Auto)]
    public void Acepta_timbrado_sandbox_y_cancelacion(string raw, AccionCli accion, TipoComprobante tipo, int folio, string? usuario, AmbientePacSolicitado ambiente)
    {
        Assert.True(ParseadorCompacto.IntentarParsear(raw, out var cmd, out _));
        Assert.Equal(new ComandoCli(accion, tipo, folio, usuario, ambiente), cmd);
    }

    /// <summary>
    /// The rows are a non-numeric folio, a zero folio, an unknown letter, a cancel with no user, a
    /// cancel with user 0, an unknown third field and too many fields.
    /// </summary>
    [Theory]
    [InlineData("F,abc")]
    [InlineData("F,0")]
    [InlineData("Q,5")]
    [InlineData("XF,930")]
    [InlineData("XF,930,0")]
    [InlineData("F,960,PROD")]
    [InlineData("F,1,2,3")]
    public void Rechaza_los_tokens_mal_formados(string raw)
    {
        Assert.False(ParseadorCompacto.IntentarParsear(raw, out _, out var error));
        Assert.False(string.IsNullOrEmpty(error));
    }
}
