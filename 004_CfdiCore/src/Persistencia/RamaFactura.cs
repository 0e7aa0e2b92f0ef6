/*
 * Internal three-way invoice branch: Normal, plus two anticipo variants.
 */
namespace Cfdi.Core.Persistencia;
internal enum RamaFactura
{
    Normal,
    AnticipoSintetico,
    AnticipoConPartidas
}
