/*
 * Stores each pending recovery item as its own JSON file inside a UTC year-month folder under
 * DirectorioBase, then lists them back and later moves each file to a completed or quarantine
 * month folder. File names start with a UTC timestamp that sorts in order, and listing sorts by
 * name across all month folders, so items come back oldest first. Each folder's month is taken
 * from the clock when the file is moved, not when it was registered.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Cfdi.Core.Almacen;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Recovery;

/// <summary>
///   Persistencia JSON de pendientes en recovery-pendientes/YYYY-MM/.
///
///   Layout de archivo: &lt;yyyyMMddHHmmssfff&gt;_&lt;RfcSanitizado&gt;_&lt;Tipo&gt;_&lt;Folio&gt;_&lt;UuidCorto&gt;.json
///
///   • MoverACompletadosAsync mueve a completados/YYYY-MM/.
///   • ListarPendientesAsync ignora .json.tmp abandonados (crash mid-write).
/// </summary>
public sealed class RegistroPendientesJson : IRegistroPendientesRecovery {
  private const string CarpetaPendientes = "recovery-pendientes";
  private const string CarpetaCompletados = "recovery-completados";
  private const string CarpetaCuarentena = "recovery-cuarentena";
  private const int MaxColisionesFilename = 1000;

  /// <summary>
  /// The enum converter writes Tipo by name, and listing reads it back with these same options.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOpts = new() {
    WriteIndented = true,
    Converters = { new JsonStringEnumConverter() },
  };

  private readonly OpcionesAlmacen _opciones;
  private readonly ILogger<RegistroPendientesJson> _log;

  public RegistroPendientesJson(IOptions<OpcionesAlmacen> opciones, ILogger<RegistroPendientesJson> log) {
    ArgumentNullException.ThrowIfNull(opciones);
    ArgumentNullException.ThrowIfNull(log);
    _opciones = opciones.Value;
    _log = log;
  }

  public async Task<string> RegistrarAsync(PendienteRecuperacionDto pendiente, CancellationToken ct = default) {
    ArgumentNullException.ThrowIfNull(pendiente);

    var now = DateTime.UtcNow;
    var carpetaMes = Path.Combine(_opciones.DirectorioBase, CarpetaPendientes, now.ToString("yyyy-MM"));
    Directory.CreateDirectory(carpetaMes);

    // A 36-character UUID keeps its first 8 characters. A shorter one is used whole.
    var uuidCorto = pendiente.Uuid.Length >= 8 ? pendiente.Uuid[..8] : pendiente.Uuid;
    var baseSinExt = $"{now:yyyyMMddHHmmssfff}_{Sanitizar(pendiente.Rfc)}_{pendiente.Tipo}_{pendiente.Folio}_{uuidCorto}";
    var ruta = ResolverRutaUnica(carpetaMes, baseSinExt);
    // The JSON is written to a ".tmp" sibling and flushed to disk before the rename. The final
    // ".json" name therefore only appears once its content is complete.
    var rutaTmp = ruta + ".tmp";

    using (FileStream fs = new(rutaTmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
      await JsonSerializer.SerializeAsync(fs, pendiente, JsonOpts, ct).ConfigureAwait(false);
      await fs.FlushAsync(ct).ConfigureAwait(false);
      fs.Flush(flushToDisk: true);
    }

    File.Move(rutaTmp, ruta);
    return ruta;
  }

  public async IAsyncEnumerable<(string Ruta, PendienteRecuperacionDto Pendiente)> ListarPendientesAsync(
      [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default) {
    var raiz = Path.Combine(_opciones.DirectorioBase, CarpetaPendientes);
    if (!Directory.Exists(raiz)) {
      yield break;
    }

    // All month subfolders are searched. An ordinal sort on the file name alone keeps the
    // timestamp order even across months.
    var archivos = Directory.EnumerateFiles(raiz, "*.json", SearchOption.AllDirectories)
                            .OrderBy(Path.GetFileName, StringComparer.Ordinal);
    foreach (var ruta in archivos) {
      ct.ThrowIfCancellationRequested();
      PendienteRecuperacionDto? pendiente = null;
      try {
        using (FileStream fs = File.OpenRead(ruta)) {
          pendiente = await JsonSerializer.DeserializeAsync<PendienteRecuperacionDto>(fs, JsonOpts, ct).ConfigureAwait(false);
        }
      } catch (Exception ex) when (ex is not OperationCanceledException) {
        _log.LogError(ex, "JSON pendiente malformado: {Ruta}; moviendo a cuarentena", ruta);
        MoverACuarentena(ruta);
        continue;
      }

      // A file whose JSON is literally null deserializes to null. It is skipped but stays in the
      // pending folder.
      if (pendiente is not null) {
        yield return (ruta, pendiente);
      }
    }
  }

  public Task MoverACompletadosAsync(string rutaPendiente, CancellationToken ct = default) {
    ArgumentNullException.ThrowIfNull(rutaPendiente);
    // A path that is already gone is only logged, so a repeated call completes without error.
    if (!File.Exists(rutaPendiente)) {
      _log.LogWarning("MoverACompletados: ruta ya no existe {Ruta}", rutaPendiente);
      return Task.CompletedTask;
    }

    var now = DateTime.UtcNow;
    var carpetaMes = Path.Combine(_opciones.DirectorioBase, CarpetaCompletados, now.ToString("yyyy-MM"));
    Directory.CreateDirectory(carpetaMes);

    // The pending file's base name is kept, with a numeric suffix if that name is already taken in
    // the target month.
    var rutaFinal = ResolverRutaUnica(carpetaMes, Path.GetFileNameWithoutExtension(rutaPendiente));
    File.Move(rutaPendiente, rutaFinal);
    return Task.CompletedTask;
  }

  /// <summary>
  /// Errors are logged and swallowed so listing is not interrupted. A file that cannot be moved
  /// stays pending and is met again on the next listing.
  /// </summary>
  private void MoverACuarentena(string rutaMalformado) {
    try {
      var now = DateTime.UtcNow;
      var carpeta = Path.Combine(_opciones.DirectorioBase, CarpetaCuarentena, now.ToString("yyyy-MM"));
      Directory.CreateDirectory(carpeta);
      var rutaFinal = ResolverRutaUnica(carpeta, Path.GetFileNameWithoutExtension(rutaMalformado));
      File.Move(rutaMalformado, rutaFinal);
    } catch (Exception ex) {
      _log.LogWarning(ex, "No se pudo mover a cuarentena el pendiente malformado {Ruta}", rutaMalformado);
    }
  }

  /// <summary>
  /// If "X.json" exists, this tries "X_2.json" through "X_999.json" and throws if all of them are
  /// taken.
  /// </summary>
  internal static string ResolverRutaUnica(string carpeta, string baseFilenameSinExt) {
    var primera = Path.Combine(carpeta, baseFilenameSinExt + ".json");
    if (!File.Exists(primera)) {
      return primera;
    }

    for (var i = 2; i < MaxColisionesFilename; i++) {
      var candidate = Path.Combine(carpeta, $"{baseFilenameSinExt}_{i}.json");
      if (!File.Exists(candidate)) {
        return candidate;
      }
    }

    throw new InvalidOperationException($"No se pudo resolver filename único para {baseFilenameSinExt} en {carpeta}.");
  }

  /// <summary>
  /// Null becomes empty, then the value is trimmed, spaces become underscores and letters are
  /// uppercased, so " abc d " gives "ABC_D".
  /// </summary>
  private static string Sanitizar(string? s)
    => (s ?? "").Trim().Replace(' ', '_').ToUpperInvariant();
}
