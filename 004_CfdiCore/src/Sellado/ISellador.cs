/*
 * Seals an XML comprobante with a seal certificate and returns a SelloResult.
 */
using Cfdi.Core.Configuracion;
using System.Xml;
namespace Cfdi.Core.Sellado;
public interface ISellador
{
    SelloResult Sellar(XmlDocument comprobante, CertificadoSello certificado);
}
