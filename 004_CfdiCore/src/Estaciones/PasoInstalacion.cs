namespace Cfdi.Core.Estaciones;

/// <summary>Pasos de instalación de una estación, en el orden que los ejecuta el plan.</summary>
public enum PasoInstalacion
{
    VerificarCarpeta,
    RespaldarLegado,
    CopiarShim,
    CopiarCert,
    EscribirConfig,
    VerificarConexion,
}
