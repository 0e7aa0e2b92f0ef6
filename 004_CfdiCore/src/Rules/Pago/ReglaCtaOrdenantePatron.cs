/*
 * Checks each payment's CtaOrdenante against the regular expression that the injected
 * form-of-payment catalog returns for that payment's FormaDePagoP, skipping payments that have no
 * account. A null pattern from the catalog leaves the account unconstrained. Anchored, compiled
 * Regex objects are cached by pattern text in a static dictionary shared across instances, so each
 * distinct pattern is built once per process under normal use. All mismatches are gathered into
 * one fatal result.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-BAN-013 — CtaOrdenante debe cumplir el patrón del FormaDePagoP.
/// </summary>
public sealed class ReglaCtaOrdenantePatron : IReglaSat
{
    /// <summary>
    /// This cache is separate from the beneficiary rule's cache, so the same pattern text may be
    /// compiled once in each.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> Compilados = new();

    private readonly ICatalogoFormaPago _catalogo;

    public ReglaCtaOrdenantePatron(ICatalogoFormaPago catalogo)
    {
        // Fails at construction, so Validar never has to test _catalogo for null.
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-BAN-013";
    public string Descripcion => "CtaOrdenante, si está presente, debe cumplir el patrón de c_FormaPago para su FormaDePagoP.";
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
            if (!string.IsNullOrWhiteSpace(p.CtaOrdenante))
            {
                // A missing FormaDePagoP is looked up as the empty string; whether that yields a
                // pattern depends on the catalog.
                var patron = _catalogo.PatronCuentaOrdenante(p.FormaDePagoP ?? string.Empty);
                // The message quotes both the rejected account and the pattern, which helps when
                // the catalog pattern changes.
                if (patron is not null && !CoincidenciaTotal(patron, p.CtaOrdenante))
                {
                    fallas.Add(
                        $"Pago #{ip + 1}: CtaOrdenante '{p.CtaOrdenante}' no cumple el patrón " +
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
        // Anclamos explícitamente con \A y \z para emular .NET matching full-string sobre el
        // patrón XSD (que es full-match por defecto en XSD pero Regex.IsMatch sólo busca
        // substrings sin anclas). Cacheamos los Regex compilados.
        var regex = Compilados.GetOrAdd(patron, static pat =>
            new Regex(@"\A(?:" + pat + @")\z", RegexOptions.Compiled | RegexOptions.CultureInvariant));
        // With the anchors, a value must match entirely: for a pattern of exactly ten digits,
        // "12345678901" fails even though it contains ten digits.
        return regex.IsMatch(valor);
    }
}
