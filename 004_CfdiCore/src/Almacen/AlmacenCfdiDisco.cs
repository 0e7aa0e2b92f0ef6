/*
 * Keeps CFDI XML bytes on disk under the configured base folder. Stamped files are placed by
 * issuer RFC, month and upper-cased UUID, and pre-stamps by RFC, comprobante type and folio. Both
 * save methods build their route and pass the bytes to one shared write routine. Reading a
 * pre-stamp rebuilds the same route, so a read finds a file only when RFC, type and folio match
 * the ones used to save it.
 */
using Cfdi.Core.Modelo;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Almacen;

/// <summary>
/// <see cref="IAlmacenCfdi"/> sobre el sistema de archivos, bajo
/// <see cref="OpcionesAlmacen.DirectorioBase"/>:
/// <c>timbrados/&lt;RFC&gt;/yyyy-MM/&lt;UUID&gt;.xml</c> y
/// <c>pretimbres/&lt;RFC&gt;/&lt;Tipo&gt;_&lt;Folio&gt;.xml</c>.
/// Cada escritura va a un <c>.tmp</c> que se renombra al terminar, así un archivo con su
/// nombre final nunca queda a medias.
/// </summary>
public sealed class AlmacenCfdiDisco : IAlmacenCfdi
{
    private const string CarpetaTimbrados = "timbrados";
    private const string CarpetaPreTimbres = "pretimbres";

    private readonly OpcionesAlmacen _opciones;

    public AlmacenCfdiDisco(IOptions<OpcionesAlmacen> opciones)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        // The options value is read once here, so every route uses the base folder known when the
        // instance was built.
        _opciones = opciones.Value;
    }

    /// <summary>
    /// Example: uuid "a1b2/c3" becomes "A1B2C3.xml" inside the yyyy-MM folder of fecha; the RFC
    /// folder is sanitized but keeps its case.
    /// </summary>
    public string ResolverRutaTimbrado(string rfc, string uuid, DateTime fecha)
        => Path.Combine(_opciones.DirectorioBase, CarpetaTimbrados, Sanitizar(rfc),
            fecha.ToString("yyyy-MM"), Sanitizar(uuid).ToUpperInvariant() + ".xml");

    public Task GuardarTimbradoAsync(byte[] xml, string rfcEmisor, string uuid, DateTime fecha, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(xml);
        return EscribirAsync(ResolverRutaTimbrado(rfcEmisor, uuid, fecha), xml, ct);
    }

    public Task GuardarPreTimbreAsync(byte[] xml, string rfcEmisor, TipoComprobante tipo, int folio, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(xml);
        return EscribirAsync(RutaPreTimbre(rfcEmisor, tipo, folio), xml, ct);
    }

    public async Task<byte[]?> LeerPreTimbreAsync(string rfcEmisor, TipoComprobante tipo, int folio, CancellationToken ct)
    {
        var ruta = RutaPreTimbre(rfcEmisor, tipo, folio);
        if (!File.Exists(ruta))
        {
            return null;
        }
        return await File.ReadAllBytesAsync(ruta, ct).ConfigureAwait(false);
    }

    private string RutaPreTimbre(string rfc, TipoComprobante tipo, int folio)
        => Path.Combine(_opciones.DirectorioBase, CarpetaPreTimbres, Sanitizar(rfc), $"{tipo}_{folio}.xml");

    private static async Task EscribirAsync(string ruta, byte[] xml, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        var tmp = ruta + ".tmp";
        await File.WriteAllBytesAsync(tmp, xml, ct).ConfigureAwait(false);
        // File.Move without overwrite throws when the target exists, so an earlier file is deleted
        // first and saving again replaces it.
        if (File.Exists(ruta))
        {
            File.Delete(ruta);
        }
        File.Move(tmp, ruta);
    }

    /// <summary>Deja solo letras, dígitos, '-' y '&amp;' para que el valor sirva de nombre.</summary>
    private static string Sanitizar(string valor)
        => new((valor ?? string.Empty).Trim().Where(c => char.IsLetterOrDigit(c) || c is '-' or '&').ToArray());
}
