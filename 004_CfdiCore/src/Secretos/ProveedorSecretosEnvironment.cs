namespace Cfdi.Core.Secretos;

/// <summary>
/// Proveedor por variable de entorno. Convención: prefija el nombre lógico
/// del secreto con <c>CFDI_</c>, reemplaza puntos/dos puntos por guiones
/// bajos y pasa a mayúsculas antes de buscar la variable. Ejemplo:
///
/// <code>
/// Obtener("EnvioRemoto.KeyIS") -> busca "CFDI_ENVIOREMOTO_KEYIS"
/// Obtener("Sat.WebsiteQR")      -> busca "CFDI_SAT_WEBSITEQR"
/// </code>
/// </summary>
public sealed class ProveedorSecretosEnvironment : IProveedorSecretos
{
    public string? Obtener(string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return null;

        // Example: "EnvioRemoto.KeyIS" becomes "CFDI_ENVIOREMOTO_KEYIS". "Sat:X" and "Sat.X" map
        // to the same variable.
        string nombreEnv = "CFDI_" + nombre.Replace(':', '_').Replace('.', '_').ToUpperInvariant();
        string? valor = Environment.GetEnvironmentVariable(nombreEnv);
        return string.IsNullOrEmpty(valor) ? null : valor;
    }
}
