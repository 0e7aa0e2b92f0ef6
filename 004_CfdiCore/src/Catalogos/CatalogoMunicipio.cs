namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_Municipio</c> embebido completo. Las claves son
/// compuestas <c>{Estado}:{Municipio}</c> (p.ej. <c>DIF:015</c>) porque la clave numérica
/// del municipio se reutiliza en otros estados.
/// </summary>
public sealed class CatalogoMunicipio : CatalogoBase, ICatalogoMunicipio
{
    /// <summary>
    /// Each JSON Clave must already be in the composite "{Estado}:{Municipio}" form.
    /// </summary>
    public CatalogoMunicipio()
        : base("c_Municipio", "Cfdi.Core.Catalogos.Resources.c_Municipio.json", esCompleto: true)
    {
    }

    /// <summary>
    /// Devuelve la clave de estado (campo <c>AplicaA</c> del JSON) donde vive
    /// <paramref name="claveCompuesta"/> (formato <c>{Estado}:{Municipio}</c>), o null.
    /// </summary>
    public string? Estado(string claveCompuesta) => Lookup(claveCompuesta)?.AplicaA;

    /// <summary>
    /// Builds the composite key, so "DIF" and "015" look up "DIF:015"; case must match exactly.
    /// </summary>
    public bool ExisteEnEstado(string estado, string municipio) => Existe($"{estado}:{municipio}");
}
