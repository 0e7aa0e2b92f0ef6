namespace Cfdi.Cli.Cli;

/// <summary>
/// Acción a la que se dirige un parseo de argumentos: timbrar CFDIs o cancelarlos.
/// </summary>
public enum AccionCli
{
    /// <summary>Timbrado de un CFDI contra el PAC.</summary>
    Timbrar,

    /// <summary>Cancelación de un CFDI ya timbrado.</summary>
    Cancelar,
}
