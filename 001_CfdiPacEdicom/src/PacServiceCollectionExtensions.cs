using System.Net.Http;
using Cfdi.Core.Pac;
using Cfdi.Pac.Edicom.Diagnostico;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;

namespace Cfdi.Pac.Edicom;

/// <summary>Registro del PAC Edicom en el contenedor del host.</summary>
public static class PacServiceCollectionExtensions
{
    /// <summary>
    /// Agrega el PAC Edicom (<see cref="EdicomPac"/>) como <c>IPac</c> con su HttpClient tipado,
    /// fijando el tiempo máximo de conexión según las opciones, y el escritor de volcado de cancelación.
    /// </summary>
    public static IServiceCollection AddCfdiPacEdicom(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // El escritor de volcado no crea la carpeta al registrarse: solo al escribir un expediente.
        _ = services.AddSingleton<IEscritorVolcadoCancelacion, EscritorVolcadoCancelacionArchivo>();

        _ = services
            .AddHttpClient<IPac, EdicomPac>()
            .ConfigureHttpMessageHandlerBuilder(builder =>
            {
                // Options are read each time the handler is built, not once at registration.
                OpcionesPacEdicom opciones = builder.Services.GetRequiredService<IOptions<OpcionesPacEdicom>>().Value;
                // A value below 1 is raised to 1 s.
                TimeSpan espera = TimeSpan.FromSeconds(Math.Max(1, opciones.ConnectTimeoutSegundos));
                // Any other handler type is left unchanged, with no connection timeout applied.
                if (builder.PrimaryHandler is SocketsHttpHandler socketsHandler)
                {
                    socketsHandler.ConnectTimeout = espera;
                }
                else if (builder.PrimaryHandler is HttpClientHandler)
                {
                    builder.PrimaryHandler = new SocketsHttpHandler
                    {
                        ConnectTimeout = espera,
                    };
                }
            });

        return services;
    }
}
