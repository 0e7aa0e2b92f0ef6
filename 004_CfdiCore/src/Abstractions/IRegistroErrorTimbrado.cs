using Cfdi.Core.Modelo;

namespace Cfdi.Core.Abstractions;

/// <summary>Registra un error de timbrado o cancelación para su seguimiento.</summary>
public interface IRegistroErrorTimbrado
{
    Task RegistrarAsync(ErrorTimbradoDto error, CancellationToken ct = default);
}
