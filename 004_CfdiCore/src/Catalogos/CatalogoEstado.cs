namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_Estado</c> embebido completo.
/// </summary>
public sealed class CatalogoEstado : CatalogoBase, ICatalogoEstado
{
    /// <summary>
    /// AplicaA holds the country code for each state row.
    /// </summary>
    public CatalogoEstado()
        : base("c_Estado", "Cfdi.Core.Catalogos.Resources.c_Estado.json", esCompleto: true)
    {
    }

    /// <summary>
    /// Devuelve el código de país que agrupa a <paramref name="clave"/> (campo
    /// <c>AplicaA</c> en el JSON embebido) o null si no se encuentra.
    /// </summary>
    public string? Pais(string clave) => Lookup(clave)?.AplicaA;
}
