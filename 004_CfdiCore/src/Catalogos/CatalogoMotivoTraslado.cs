namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_MotivoTraslado</c> embebido completo.
/// </summary>
public sealed class CatalogoMotivoTraslado : CatalogoBase, ICatalogoMotivoTraslado
{
    /// <summary>
    /// Declared complete, so EsCompleto is true.
    /// </summary>
    public CatalogoMotivoTraslado()
        : base("c_MotivoTraslado", "Cfdi.Core.Catalogos.Resources.c_MotivoTraslado.json", esCompleto: true)
    {
    }
}
