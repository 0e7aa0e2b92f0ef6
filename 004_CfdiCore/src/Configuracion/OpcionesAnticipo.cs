namespace Cfdi.Core.Configuracion;

/// <summary>
/// Valores del concepto de anticipo (ClaveProdServ, ClaveUnidad y Descripción), con
/// valores por defecto y posibilidad de reemplazo por RFC del emisor.
/// </summary>
public sealed class OpcionesAnticipo
{
    /// <summary>
    /// Valores que aplican a todos los emisores, a menos que una entrada de <see cref="PorEmisor"/>
    /// los reemplace.
    /// </summary>
    public ConstantesAnticipo Default { get; set; } = new()
    {
        ClaveProdServ = "84111506",
        ClaveUnidad = "ACT",
        Descripcion = "Anticipo del bien o servicio",
    };

    /// <summary>
    /// Valores por RFC del emisor, con mismo fallback a <see cref="Default"/>.
    /// </summary>
    public Dictionary<string, ConstantesAnticipo> PorEmisor { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Valores efectivos para un RFC de emisor: los de <see cref="PorEmisor"/> si existe la
    /// entrada, rellenando cualquier campo faltante con <see cref="Default"/>; <see cref="Default"/>
    /// completo si no.
    /// </summary>
    public ConstantesAnticipo Para(string rfcEmisor) =>
        rfcEmisor is not null && PorEmisor.TryGetValue(rfcEmisor, out var especificos)
            ? new ConstantesAnticipo
            {
                ClaveProdServ = especificos.ClaveProdServ ?? Default.ClaveProdServ,
                ClaveUnidad = especificos.ClaveUnidad ?? Default.ClaveUnidad,
                Descripcion = especificos.Descripcion ?? Default.Descripcion,
            }
            : Default;
}
