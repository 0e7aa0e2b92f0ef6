using System.Xml;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Builders;

/// <summary>Construye el XML CFDI 4.0 sin sellar de un <see cref="PagoDto"/>.</summary>
public interface IConstructorXmlPago
{
    XmlDocument Construir(PagoDto dto);
}
