namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_RegimenFiscal</c> embebido completo. Además de
/// la interfaz base, expone <c>AplicaA</c> (el <c>TipoPersona</c> al que aplica el
/// régimen: <c>Fisica</c>, <c>Moral</c> o <c>Ambas</c>) para poder cruzar
/// régimen contra tipo de persona.
/// </summary>
public sealed class CatalogoRegimenFiscal : CatalogoBase, ICatalogoRegimenFiscal
{
    /// <summary>
    /// Declared complete. AplicaA returns Fisica, Moral or Ambas, for cross-checking a regime
    /// against the kind of person.
    /// </summary>
    public CatalogoRegimenFiscal()
        : base("c_RegimenFiscal", "Cfdi.Core.Catalogos.Resources.c_RegimenFiscal.json", esCompleto: true)
    {
    }

    /// <summary>
    /// Devuelve el <c>TipoPersona</c> aceptado por <paramref name="clave"/>
    /// (<c>Fisica</c>, <c>Moral</c> o <c>Ambas</c>). Devuelve null si la clave no
    /// existe en el catálogo.
    /// </summary>
    public string? AplicaA(string clave) => Lookup(clave)?.AplicaA;
}
