/*
 * Checks each payment's CtaBeneficiario against the regular expression that the injected
 * form-of-payment catalog returns for that payment's FormaDePagoP. Payments without an account are
 * skipped, and so are payments whose form yields a null pattern. Each pattern is wrapped in
 * \A(?:...)\z so that the whole value must match. Compiled Regex objects are cached by pattern
 * text in a static dictionary shared by all instances. Mismatches are collected into one fatal
 * result.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-BAN-014 — CtaBeneficiario debe cumplir el patrón del FormaDePagoP.
/// </summary>
public sealed class ReglaCtaBeneficiarioPatron : IReglaSat
{
    /// <summary>
    /// Static, so the cache outlives any one rule instance; it gains one entry per distinct pattern
    /// string and is never cleared here.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> Compilados = new();

    private readonly ICatalogoFormaPago _catalogo;

    public ReglaCtaBeneficiarioPatron(ICatalogoFormaPago catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-BAN-014";
    public string Descripcion => "CtaBeneficiario, si está presente, debe cumplir el patrón de c_FormaPago para su FormaDePagoP.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        return ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int ip = 0; ip < pago.Pagos.Count; ip++)
        {
            var p = pago.Pagos[ip];
            if (!string.IsNullOrWhiteSpace(p.CtaBeneficiario))
            {
                // A null FormaDePagoP is passed to the catalog as an empty string; the pattern
                // returned for it depends on the catalog.
                var patron = _catalogo.PatronCuentaBeneficiario(p.FormaDePagoP ?? string.Empty);
                // A null pattern means no constraint, so the account passes whatever its content.
                if (patron is not null && !CoincidenciaTotal(patron, p.CtaBeneficiario))
                {
                    fallas.Add(
                        $"Pago #{ip + 1}: CtaBeneficiario '{p.CtaBeneficiario}' no cumple el patrón " +
                        $"'{patron}' requerido para FormaDePagoP='{p.FormaDePagoP}'.");
                }
            }
        }

        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            string.Join(" | ", fallas),
            null,
            new Dictionary<string, object?> { ["fallas"] = fallas });
    }

    private static bool CoincidenciaTotal(string patron, string valor)
    {
        // The non-capturing group keeps alternation inside the anchors: "a|b" becomes \A(?:a|b)\z,
        // so "ab" fails, whereas \Aa|b\z would accept it.
        var regex = Compilados.GetOrAdd(patron, static pat =>
            new Regex(@"\A(?:" + pat + @")\z", RegexOptions.Compiled | RegexOptions.CultureInvariant));
        return regex.IsMatch(valor);
    }
}
