// Part of the PAC/SAT/local-service stand-in: its settings (section "ServidorPac"), defaulting to
// the shared constants in the team rules (ports, the seed's PAC user and password).
namespace ServidorPac;

/// <summary>Opciones del stand-in (sección <c>ServidorPac</c>).</summary>
public sealed record OpcionesServidorPac
{
    /// <summary>Dirección del PAC y de la consulta SAT.</summary>
    public string Url { get; init; } = "http://127.0.0.1:58080";

    /// <summary>Usuario del PAC que se acepta (el de la empresa del seed).</summary>
    public string Usuario { get; init; } = "EKU9003173C9";

    /// <summary>Contraseña del PAC que se acepta.</summary>
    public string Contrasena { get; init; } = "PacPrueba2026";

    /// <summary>Carpeta del estado (timbrados y cancelaciones), de la llave propia y de la bitácora.</summary>
    public string DirectorioDatos { get; init; } = Path.Combine(".tmp", "servidor-pac");

    /// <summary>RFC del proveedor de certificación que va en el timbre.</summary>
    public string RfcProvCertif { get; init; } = "SPR190613I52";

    /// <summary>Dirección del servicio local (solo con <c>--servicio-local</c>).</summary>
    public string UrlServicioLocal { get; init; } = "http://127.0.0.1:58081";

    /// <summary>API key que exige el servicio local en <c>X-Api-Key</c>.</summary>
    public string ApiKeyServicioLocal { get; init; } = "cfdi-local";

    /// <summary>Log que sirve el servicio local; por defecto la bitácora de este programa.</summary>
    public string? ArchivoLog { get; init; }

    /// <summary>Ruta de la bitácora que escribe este programa.</summary>
    public string RutaBitacora => Path.Combine(DirectorioDatos, "servidor-pac.log");
}
