using Microsoft.Extensions.Options;

namespace Cfdi.Core.Pac;

/// <summary>
/// Permiso explícito de timbrado PRODUCTIVO de un cliente (default false = sandbox).
/// </summary>
public sealed record OpcionesAmbientePac
{
    public bool PermitirProduccion { get; set; } = false;
}

/// <summary>
/// Decide si se timbra en ambiente de pruebas combinando el permiso del cliente,
/// el estado de la empresa y el ambiente solicitado.
/// </summary>
public sealed class ResolutorAmbientePac : IResolutorAmbientePac
{
    /// <summary>
    /// Instancia que nunca permite producción.
    /// </summary>
    public static readonly IResolutorAmbientePac SiempreSandbox = new ResolutorAmbientePac(false);

    private readonly bool _permitirProduccion;

    public ResolutorAmbientePac(IOptions<OpcionesAmbientePac> opciones)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        _permitirProduccion = opciones.Value.PermitirProduccion;
    }

    private ResolutorAmbientePac(bool permitirProduccion)
    {
        _permitirProduccion = permitirProduccion;
    }

    public bool EsAmbientePruebas(bool empresaEnProduccion, AmbientePacSolicitado solicitado)
    {
        // ForzarSandbox wins over both the company state and the client permission.
        if (solicitado == AmbientePacSolicitado.ForzarSandbox)
        {
            return true;
        }

        // Production needs both the company in production and the client permission; either false
        // gives sandbox.
        return !(empresaEnProduccion && _permitirProduccion);
    }
}
