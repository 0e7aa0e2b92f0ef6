// Part of the PAC/SAT stand-in: what it stamped and cancelled, kept in a JSON file beside its data so
// it stays known across restarts. A change is kept in memory only once the file took it.
using System.Text.Json;

namespace ServidorPac;

/// <summary>Estado persistente del stand-in: los CFDI timbrados, por UUID.</summary>
public sealed class AlmacenEstado
{
    private readonly string _ruta;
    private readonly object _candado = new();
    private Dictionary<string, CfdiTimbrado> _timbrados;

    public AlmacenEstado(OpcionesServidorPac opciones)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        Directory.CreateDirectory(opciones.DirectorioDatos);
        _ruta = Path.Combine(opciones.DirectorioDatos, "estado.json");
        List<CfdiTimbrado> guardados = File.Exists(_ruta)
            ? JsonSerializer.Deserialize<List<CfdiTimbrado>>(File.ReadAllText(_ruta)) ?? []
            : [];
        _timbrados = guardados.ToDictionary(c => c.Uuid, StringComparer.OrdinalIgnoreCase);
    }

    public CfdiTimbrado? PorUuid(string uuid)
    {
        lock (_candado)
            return _timbrados.GetValueOrDefault(uuid);
    }

    public CfdiTimbrado? PorSello(string selloCfd)
    {
        lock (_candado)
            return _timbrados.Values.FirstOrDefault(c => c.SelloCfd == selloCfd);
    }

    /// <summary>Agrega o reemplaza un CFDI y escribe el archivo; si la escritura falla, nada cambia.</summary>
    public void Guardar(CfdiTimbrado cfdi)
    {
        ArgumentNullException.ThrowIfNull(cfdi);
        lock (_candado)
        {
            var nuevos = new Dictionary<string, CfdiTimbrado>(_timbrados, StringComparer.OrdinalIgnoreCase)
            {
                [cfdi.Uuid] = cfdi,
            };
            string temporal = _ruta + ".tmp";
            File.WriteAllText(temporal, JsonSerializer.Serialize(nuevos.Values.ToList()));
            File.Move(temporal, _ruta, overwrite: true);
            _timbrados = nuevos;
        }
    }
}
