using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Cuando hay InformacionGlobal, el atributo Meses debe pertenecer al catálogo
/// c_Meses. Sin esta regla un valor fuera del catálogo (ej "99") se envía al
/// PAC y vuelve rechazado, sin punto de control previo.
///
/// Código registrado: CFDI40-F-IG-002.
/// Severidad por defecto: Fatal.
///
/// Aplica SOLO si hay InformacionGlobal poblado. Si no, otras reglas (PUB-001)
/// se encargan de exigirlo.
/// </summary>
public sealed class ReglaInformacionGlobalMesesCatalogo : IReglaSat
{
    private readonly ICatalogoMeses _catalogo;

    /// <summary>
    /// A null catalog throws here, at construction, instead of surfacing later during validation.
    /// </summary>
    public ReglaInformacionGlobalMesesCatalogo(ICatalogoMeses catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-F-IG-002";

    public string Descripcion => "InformacionGlobal.Meses debe pertenecer al catálogo c_Meses.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.InformacionGlobal is not null;

    /// <summary>
    /// Meses reaches Existe exactly as read, possibly null. What Existe decides for null belongs to
    /// the catalog; the report shows null as an empty string.
    /// </summary>
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var igDto = ctx.Factura!.InformacionGlobal!;

        if (_catalogo.Existe(igDto.Meses))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The catalog name and entry count go into the data so a report shows which catalog judged
        // the value and how large it was.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"InformacionGlobal.Meses='{igDto.Meses}' no está en el catálogo {_catalogo.Nombre}.",
            "/cfdi:Comprobante/cfdi:InformacionGlobal/@Meses",
            new Dictionary<string, object?>
            {
                ["meses"] = igDto.Meses ?? string.Empty,
                ["catalogo"] = _catalogo.Nombre,
                ["totalEntradasCatalogo"] = _catalogo.TotalEntradas,
            });
    }
}
