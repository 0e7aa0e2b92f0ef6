/*
 * Implemented by CatalogoIncoterm; declares no members beyond ICatalogoSat.
 */
namespace Cfdi.Core.Catalogos;

public interface ICatalogoIncoterm : ICatalogoSat
{
}
