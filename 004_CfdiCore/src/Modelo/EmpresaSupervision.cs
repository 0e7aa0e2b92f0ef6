/*
 * Immutable record of one company's identity and production flag.
 */
namespace Cfdi.Core.Modelo;

public sealed record EmpresaSupervision(
    int Comercial,
    string Rfc,
    string Nombre,
    bool EnProduccion);
