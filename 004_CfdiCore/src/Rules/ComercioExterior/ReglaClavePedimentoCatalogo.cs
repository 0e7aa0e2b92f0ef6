using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-PED-001 — Valida <c>ComercioExterior/@ClaveDePedimento</c> contra el catálogo
/// <c>c_ClavePedimento</c> del SAT.
///
/// Nota: el catálogo <c>c_ClavePedimento</c> no se exporta con todas las columnas habituales
/// de vigencia; la regla usa pertenencia a la set. Para vigencia temporal estricta, evolucionar
/// hacia un repositorio que exponga la columna Vigencia del origen.
/// </summary>
public sealed class ReglaClavePedimentoCatalogo : IReglaSat
{
    private readonly ICatalogoClavePedimento _catPedimento;

    /// <summary>Crea la regla inyectando el catálogo de cves de pedimento a usar.</summary>
    public ReglaClavePedimentoCatalogo(ICatalogoClavePedimento catPedimento)
    {
        // Fails at construction rather than on the first validation.
        ArgumentNullException.ThrowIfNull(catPedimento);
        _catPedimento = catPedimento;
    }

    public string Codigo => "CFDI40-CCE-PED-001";
    public string Descripcion => "ClaveDePedimento debe existir en el catálogo c_ClavePedimento.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var clave = ctx.Factura!.ComercioExterior!.ClaveDePedimento;
        // The clave may be null; whether that counts as existing depends on the catalog
        // implementation.
        if (_catPedimento.Existe(clave)) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"La ClaveDePedimento '{clave}' no existe en el catálogo c_ClavePedimento.", null,
            new Dictionary<string, object> { ["claveDePedimento"] = clave ?? string.Empty });
    }
}
