/*
 * Checks that a Factura's UsoCFDI key exists in c_UsoCFDI and is in force on the invoice date;
 * AplicaA skips every other document type. Validar reads ctx.Factura with the null-forgiving
 * operator, so it depends on AplicaA having returned true. On failure, Existe chooses between a
 * message for an out-of-force key and one for an unknown key.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// CFDI40-COM-CAT-002: El UsoCFDI debe existir en el catálogo c_UsoCFDI y estar vigente a la fecha del CFDI.
/// Aplica únicamente a comprobantes tipo Factura.
/// </summary>
public sealed class ReglaCatalogoUsoCfdi : IReglaSat
{
    private readonly ICatalogoUsoCfdi _catalogo;

    public ReglaCatalogoUsoCfdi(ICatalogoUsoCfdi catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-COM-CAT-002";
    public string Descripcion => "El UsoCFDI debe existir en el catálogo c_UsoCFDI vigente.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        if (_catalogo.EsVigente(f.UsoCFDI, f.Fecha))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // This runs only after EsVigente has returned false, so a key that Existe finds is
        // reported as not in force at the invoice date.
        var mensaje = _catalogo.Existe(f.UsoCFDI) switch
        {
            true => $"El UsoCFDI '{f.UsoCFDI}' existe pero no está vigente al {f.Fecha:yyyy-MM-dd}.",
            false => $"El UsoCFDI '{f.UsoCFDI}' no existe en el catálogo c_UsoCFDI del SAT.",
        };

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto, mensaje, null, new Dictionary<string, object>
        {
            ["usoCfdi"] = f.UsoCFDI,
        });
    }
}
