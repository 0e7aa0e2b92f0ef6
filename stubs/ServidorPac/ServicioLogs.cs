// Part of the stand-ins: replacement for the local service the Supervisor reaches on CFDI_SERVICE_URL.
// GET admin/logs/tail?n= with X-Api-Key answers the newest n lines of a real log file as
// { archivo, lineas }; a wrong key gets 401.
namespace ServidorPac;

/// <summary>Cola del log del servicio local.</summary>
public sealed class ServicioLogs(OpcionesServidorPac opciones)
{
    public IResult Cola(HttpRequest request, int? n)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Headers["X-Api-Key"] != opciones.ApiKeyServicioLocal)
            return Results.Unauthorized();

        string ruta = opciones.ArchivoLog ?? opciones.RutaBitacora;
        var lineas = new Queue<string>();
        if (File.Exists(ruta))
        {
            using var flujo = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var lector = new StreamReader(flujo);
            int maximo = Math.Max(1, n ?? 200);
            for (string? linea = lector.ReadLine(); linea is not null; linea = lector.ReadLine())
            {
                lineas.Enqueue(linea);
                if (lineas.Count > maximo)
                    lineas.Dequeue();
            }
        }
        return Results.Json(new { archivo = Path.GetFileName(ruta), lineas });
    }
}
