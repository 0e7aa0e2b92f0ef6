/*
 * Settable product key, unit key and description, with no initializers or validation.
 */
namespace Cfdi.Core.Configuracion;

public sealed class ConstantesAnticipo
{
    public string ClaveProdServ { get; set; }
    public string ClaveUnidad { get; set; }
    public string Descripcion { get; set; }
}
