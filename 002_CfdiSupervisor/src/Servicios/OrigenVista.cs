/*
 * Enum with two values naming the source of a view: stamped XML or an ERP preview.
 */
namespace Cfdi.Supervisor.Servicios;

public enum OrigenVista
{
    XmlTimbrado,
    VistaPreviaErp
}
