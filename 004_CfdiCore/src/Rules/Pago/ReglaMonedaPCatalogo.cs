/*
 * Checks that each individual payment in a Pago-type CFDI carries a MonedaP accepted by an
 * injected currency catalog, and stops at the first payment that fails. Validar must only run
 * after AplicaA has returned true, because it dereferences ctx.Pago with the null-forgiving
 * operator. AplicaA returns true only for Pago comprobantes with at least one payment. The catalog
 * is the rule's only state and is fixed at construction.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// Regla CFDI40-P-PG-003: <c>Pago.MonedaP</c> debe existir en c_Moneda.
/// Nota: <c>XXX</c> no aplica en CFDI tipo Pago (XXX = moneda no identificada).
/// </summary>
public sealed class ReglaMonedaPCatalogo : IReglaSat
{
    private readonly ICatalogoMoneda _catalogo;

    public ReglaMonedaPCatalogo(ICatalogoMoneda catalogo)
    {
        // Refusing a null catalog here lets Validar call Existe without guarding it.
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-PG-003";
    public string Descripcion => "MonedaP debe existir en c_Moneda.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago
        && ctx.Pago is not null
        && ctx.Pago.Pagos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            var individual = pago.Pagos[i];

            // XXX (moneda no identificada) explícitamente inválido en Pago.
            if (string.Equals(individual.MonedaP, "XXX", StringComparison.Ordinal))
            {
                // XXX is rejected before the catalog lookup, so it gets its own message even if
                // the catalog lists it.
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"Pago #{i + 1}: MonedaP 'XXX' (sin moneda definida) no está permitida en CFDI tipo Pago.",
                    datos: new Dictionary<string, object?>
                    {
                        ["indicePago"] = i + 1,
                        ["monedaP"] = "XXX"
                    });
            }

            // Null, empty or blank codes fail without reaching Existe. Because the loop returns on
            // the first failure, bad currencies in payments 2 and 4 report only payment #2.
            if (string.IsNullOrWhiteSpace(individual.MonedaP) || !_catalogo.Existe(individual.MonedaP))
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"Pago #{i + 1}: MonedaP '{individual.MonedaP}' no existe en catálogo c_Moneda.",
                    datos: new Dictionary<string, object?>
                    {
                        ["indicePago"] = i + 1,
                        ["monedaP"] = individual.MonedaP ?? "(null)"
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
