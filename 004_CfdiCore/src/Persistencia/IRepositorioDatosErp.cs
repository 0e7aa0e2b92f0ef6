using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
/// <summary>
/// Datos ERP de QUÉ se canceló (tipo/importe/folio) resueltos por el propio folio
/// absoluto + tipo, dentro de la BD ya acotada por el tenant en curso. Lectura pura.
/// </summary>
public interface IRepositorioDatosErp
{
    /// <summary>
    /// Runs inside the database already scoped to the current tenant.
    /// </summary>
    Task<DatosErpComprobante> ObtenerAsync(TipoComprobante tipo, int folio, CancellationToken ct = default);
}
