using System.Xml;

namespace Cfdi.Core.CadenaOriginal;

/// <summary>Genera la cadena original SAT de un comprobante.</summary>
public interface IProveedorCadenaOriginal
{
    string Generar(XmlDocument xml);
}
