namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_UsoCFDI</c> embebido completo. Además de la interfaz base, expone:
///
/// - <see cref="AplicaA"/>: el <c>TipoPersona</c> al que aplica el uso
///   (<c>Fisica</c>, <c>Moral</c> o <c>Ambas</c>);
/// - <see cref="RegimenesReceptor"/>: los regímenes del receptor compatibles con el
///   uso (validación cruzada <c>UsoCfdi ⊗ RegimenFiscalReceptor</c>).
/// </summary>
public sealed class CatalogoUsoCfdi : CatalogoBase, ICatalogoUsoCfdi
{
    /// <summary>
    /// The resource is named c_UsoCfdi.json while the catalog is named c_UsoCFDI; the resource name
    /// must match exactly.
    /// </summary>
    public CatalogoUsoCfdi()
        : base("c_UsoCFDI", "Cfdi.Core.Catalogos.Resources.c_UsoCfdi.json", esCompleto: true)
    {
    }

    /// <summary>
    /// Devuelve el <c>TipoPersona</c> aceptado por <paramref name="clave"/>
    /// (<c>Fisica</c>, <c>Moral</c> o <c>Ambas</c>). Null si la clave no existe.
    /// </summary>
    public string? AplicaA(string clave) => Lookup(clave)?.AplicaA;

    /// <summary>
    /// Devuelve los regímenes fiscales del receptor compatibles con el uso indicado,
    /// o <c>null</c> si la clave de uso no existe en el catálogo.
    /// </summary>
    public IReadOnlyList<string>? RegimenesReceptor(string clave) => Lookup(clave)?.RegimenesReceptor;
}
