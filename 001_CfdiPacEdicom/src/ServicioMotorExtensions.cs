using Cfdi.Core;
using Cfdi.Core.Almacen;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Pac;
using Cfdi.Core.Sat;
using Cfdi.Core.Servicios;
using Cfdi.Core.Timbrado;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cfdi.Pac.Edicom;

/// <summary>
/// Motor completo de timbrado con el PAC Edicom: registra las opciones leídas de configuración, el
/// núcleo reutilizable de <c>Cfdi.Core</c>, la consulta de estado en el SAT, el verificador fiscal y
/// el PAC.
/// </summary>
public static class ServicioMotorExtensions
{
    /// <summary>
    /// Registra las piezas del núcleo, los parámetros de configuración y el PAC Edicom, y devuelve en
    /// <paramref name="permitirProduccion"/> si quedó permitido el ambiente de producción.
    /// </summary>
    public static IServiceCollection AddCfdiMotorEdicom(
        this IServiceCollection services,
        IConfiguration config,
        out bool permitirProduccion,
        string? envPermitirProduccion = null)
    {
        // Each options type binds to its own configuration section; a missing section leaves the
        // defaults in place.
        services.Configure<OpcionesPacEdicom>(config.GetSection("Pac:Edicom"));
        services.Configure<OpcionesAlmacen>(config.GetSection("Cfdi:Almacen"));
        services.Configure<OpcionesBaseDatos>(config.GetSection("BaseDatos"));
        services.Configure<Cfdi.Core.Timbrado.OpcionesLedger>(config.GetSection("Ledger"));
        services.Configure<OpcionesComercioExterior>(config.GetSection("Cfdi:ComercioExterior"));
        services.Configure<OpcionesConsultaSat>(config.GetSection("Sat"));
        // Gate de producción: el valor recibido o la variable de entorno, junto con la configuración.
        bool gateProduccion = GateProduccion.Resolver(
            envPermitirProduccion ?? Environment.GetEnvironmentVariable("CFDI_PERMITIR_PRODUCCION"),
            config.GetValue<bool>("Pac:Edicom:PermitirProduccion"));
        // The same resolved value goes out to the caller and into OpcionesAmbientePac, so the two
        // cannot differ.
        permitirProduccion = gateProduccion;
        services.Configure<OpcionesAmbientePac>(o => o.PermitirProduccion = gateProduccion);
        _ = services.AddCfdiCoreCatalogos()
            .AddCfdiCoreValidation()
            .AddCfdiCoreSecretos()
            .AddCfdiCoreCadenaOriginal()
            .AddCfdiCoreSellado()
            .AddCfdiCorePersistencia()
            .AddCfdiCoreAlmacen()
            .AddCfdiCoreRecovery()
            .AddCfdiCoreOrquestadores();

        _ = services
            .AddHttpClient<IConsultaEstadoSat, ConsultaEstadoSatSoap>(http => http.Timeout = TimeSpan.FromSeconds(40));

        _ = services.AddScoped<IVerificadorCfdiFiscal, VerificadorCfdiFiscal>();

        // Registered last, after the options it reads when building its handler.
        _ = services.AddCfdiPacEdicom();

        return services;
    }
}
