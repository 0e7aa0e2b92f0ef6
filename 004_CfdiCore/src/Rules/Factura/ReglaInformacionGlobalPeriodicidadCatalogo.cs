using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Cuando hay InformacionGlobal, el atributo Periodicidad debe pertenecer al
/// catálogo c_Periodicidad. Es otro caso en que la falla local evita un viaje
/// al PAC que vuelve rechazado.
///
/// Código registrado: CFDI40-F-IG-001.
/// Severidad por defecto: Fatal.
///
/// Igual a la regla de Meses, aplica sólo si hay InformacionGlobal poblado.
/// </summary>
public sealed class ReglaInformacionGlobalPeriodicidadCatalogo : IReglaSat
{
    private readonly ICatalogoPeriodicidad _catalogo;

    /// <summary>
    /// A null catalog throws at construction instead of failing during validation.
    /// </summary>
    public ReglaInformacionGlobalPeriodicidadCatalogo(ICatalogoPeriodicidad catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-F-IG-001";

    public string Descripcion => "InformacionGlobal.Periodicidad debe pertenecer al catálogo c_Periodicidad.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.InformacionGlobal is not null;

    /// <summary>
    /// An unknown periodicity is reported only by this rule. IG-004 returns Ok for values outside
    /// its sets so that the same fault is not reported twice.
    /// </summary>
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var igDto = ctx.Factura!.InformacionGlobal!;

        if (_catalogo.Existe(igDto.Periodicidad))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // A null periodicity is shown as an empty string in the data. The catalog name and size
        // identify which list rejected the value.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"InformacionGlobal.Periodicidad='{igDto.Periodicidad}' no está en el catálogo {_catalogo.Nombre}.",
            "/cfdi:Comprobante/cfdi:InformacionGlobal/@Periodicidad",
            new Dictionary<string, object?>
            {
                ["periodicidad"] = igDto.Periodicidad ?? string.Empty,
                ["catalogo"] = _catalogo.Nombre,
                ["totalEntradasCatalogo"] = _catalogo.TotalEntradas,
            });
    }
}
