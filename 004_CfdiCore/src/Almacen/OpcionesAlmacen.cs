namespace Cfdi.Core.Almacen;

/// <summary>
/// Opciones del almacén en disco (sección <c>Cfdi:Almacen</c>): la carpeta bajo la que viven
/// los XML timbrados, los pre-timbres y las carpetas de recovery.
/// </summary>
public sealed class OpcionesAlmacen
{
    public string DirectorioBase { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CFDI", "almacen");
}
