namespace Cfdi.Core.Pac;

/// <summary>
/// Ambiente del PAC que pide quien timbra: el que resulte de la configuración
/// (ver <see cref="ResolutorAmbientePac"/>) o pruebas, pase lo que pase.
/// </summary>
public enum AmbientePacSolicitado
{
    Auto,
    ForzarSandbox,
}
