using Cfdi.Core.Modelo;

namespace Cfdi.Core.Abstractions;

/// <summary>Registra un envío bloqueado por una verificación fatal.</summary>
public interface IRegistroBloqueoFatal
{
    void Registrar(BloqueoFatalDto bloqueo);
}
