namespace Cfdi.Core.Configuracion;

/// <summary>
/// Valores de comercio exterior de un emisor.
/// </summary>
public sealed class ConstantesCce
{
    /// <summary>
    /// Any null field here is filled from Default when resolved through
    /// OpcionesComercioExterior.Para.
    /// </summary>
    public string? ClaveDePedimento { get; set; }

    public string? Incoterm { get; set; }

    /// <summary>
    /// Zero counts as "not set" in Para, so an issuer entry of 0 inherits the Default value instead
    /// of overriding it.
    /// </summary>
    public int CertificadoOrigen { get; set; }

    public string? NumeroExportadorConfiable { get; set; }

    public string? NumCertificadoOrigen { get; set; }
}

/// <summary>
/// Constantes de comercio exterior, con valores por defecto y posibilidad de reemplazo
/// por RFC del emisor (misma regla que <see cref="OpcionesAnticipo"/>).
/// CertificadoOrigen es el <c>int</c> tal cual 0/1; NumCertificadoOrigen un <c>string</c>.
/// </summary>
public sealed class OpcionesComercioExterior
{
    /// <summary>
    /// Starts with every field null and CertificadoOrigen 0 unless configuration provides values.
    /// </summary>
    public ConstantesCce Default { get; set; } = new();

    /// <summary>
    /// Lookup ignores the case of the issuer RFC.
    /// </summary>
    public Dictionary<string, ConstantesCce> PorEmisor { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Valores efectivos para un RFC de emisor: los de <see cref="PorEmisor"/> si existe la
    /// entrada, rellenando cualquier campo faltante con <see cref="Default"/>; <see cref="Default"/>
    /// completo si no existe la entrada.
    /// </summary>
    public ConstantesCce Para(string? rfcEmisor) =>
        rfcEmisor is not null && PorEmisor.TryGetValue(rfcEmisor, out var especificos)
            ? new ConstantesCce
            {
                ClaveDePedimento = especificos.ClaveDePedimento ?? Default.ClaveDePedimento,
                Incoterm = especificos.Incoterm ?? Default.Incoterm,
                CertificadoOrigen = especificos.CertificadoOrigen != 0 ? especificos.CertificadoOrigen : Default.CertificadoOrigen,
                NumeroExportadorConfiable = especificos.NumeroExportadorConfiable ?? Default.NumeroExportadorConfiable,
                NumCertificadoOrigen = especificos.NumCertificadoOrigen ?? Default.NumCertificadoOrigen,
            }
            : Default;
}
