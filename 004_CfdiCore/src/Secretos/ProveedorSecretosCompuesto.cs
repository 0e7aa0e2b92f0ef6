namespace Cfdi.Core.Secretos;

/// <summary>
/// Combina varios <see cref="IProveedorSecretos"/> en cadena: consulta cada uno
/// en orden y devuelve el primer valor no vacío. El primero de la lista gana.
///
/// Ejemplo (DI):
/// <code>
/// services.AddSingleton&lt;IProveedorSecretos&gt;(sp =&gt;
///     new ProveedorSecretosCompuesto(new IProveedorSecretos[]
///     {
///         new ProveedorSecretosConfiguracion(configuracion),   // prioridad
///         new ProveedorSecretosEnvironment(),                  // fallback
///     }));
/// </code>
/// </summary>
public sealed class ProveedorSecretosCompuesto : IProveedorSecretos
{
    /// <summary>
    /// Holds a snapshot of the providers, so later changes to the source sequence have no effect.
    /// </summary>
    private readonly IReadOnlyList<IProveedorSecretos> _proveedores;

    public ProveedorSecretosCompuesto(IEnumerable<IProveedorSecretos> proveedores)
    {
        ArgumentNullException.ThrowIfNull(proveedores);
        _proveedores = proveedores.ToArray();
    }

    public string? Obtener(string nombre)
    {
        // Blank names return null without consulting any provider.
        if (string.IsNullOrWhiteSpace(nombre)) return null;

        foreach (var p in _proveedores)
        {
            string? valor = p.Obtener(nombre);
            // An empty string from one provider is treated as absent, so the next provider gets a
            // chance.
            if (!string.IsNullOrEmpty(valor)) return valor;
        }
        return null;
    }
}
