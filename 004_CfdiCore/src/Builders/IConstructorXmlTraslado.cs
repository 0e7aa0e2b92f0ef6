using System.Xml;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Builders;

/// <summary>Construye el XML CFDI 4.0 sin sellar de un <see cref="TrasladoDto"/>.</summary>
public interface IConstructorXmlTraslado
{
    XmlDocument Construir(TrasladoDto dto);
}
