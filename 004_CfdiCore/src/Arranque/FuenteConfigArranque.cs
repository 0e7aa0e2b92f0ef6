using System.Text;
using Cfdi.Core.Servicios;

namespace Cfdi.Core.Arranque;

/// <summary>
/// Lee el archivo de arranque del ERP (<c>Arranque.dbf</c>, dBase III) y lo entrega como
/// configuración: del primer registro vigente arma <c>BaseDatos:CadenaConexion</c> con los
/// campos SERVIDOR, BASEDATOS, USUARIO y CONTRASENA (esta última cifrada por el ERP).
/// </summary>
public static class FuenteConfigArranque
{
    /// <summary>Ruta donde el ERP deja el archivo cuando nadie indica otra.</summary>
    public const string RutaPorDefecto = @"C:\GALSAZO\Arranque.dbf";

    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    /// <summary>
    /// Los valores del archivo, o <c>null</c> si no se indicó ruta y el archivo por defecto no
    /// existe. Un archivo indicado que falta, no se puede leer o no trae los campos lanza
    /// <see cref="ConfigArranqueInvalidaException"/>.
    /// </summary>
    public static IDictionary<string, string?>? LeerComoConfig(string? rutaArranque)
    {
        var ruta = rutaArranque ?? RutaPorDefecto;
        if (rutaArranque is null && !File.Exists(ruta))
        {
            return null;
        }

        Dictionary<string, byte[]> campos;
        try
        {
            campos = LeerPrimerRegistro(File.ReadAllBytes(ruta));
        }
        catch (Exception ex)
        {
            throw new ConfigArranqueInvalidaException($"No se pudo leer {ruta}.", ex);
        }

        string Texto(string nombre) => campos.TryGetValue(nombre, out var v)
            ? Latin1.GetString(v).Trim()
            : throw new ConfigArranqueInvalidaException($"{ruta} no tiene el campo {nombre}.");

        string contrasena;
        try
        {
            contrasena = DesencriptadorContrasenaErp.Descifrar(TrimBytes(campos.TryGetValue("CONTRASENA", out var c)
                ? c
                : throw new ConfigArranqueInvalidaException($"{ruta} no tiene el campo CONTRASENA.")));
        }
        catch (Exception ex) when (ex is not ConfigArranqueInvalidaException)
        {
            throw new ConfigArranqueInvalidaException($"No se pudo descifrar la contraseña de {ruta}.", ex);
        }

        var cadena = $"Server={Texto("SERVIDOR")};Database={Texto("BASEDATOS")};User Id={Texto("USUARIO")};Password={contrasena}";
        return new Dictionary<string, string?> { ["BaseDatos:CadenaConexion"] = cadena };
    }

    /// <summary>
    /// dBase III: cabecera de 32 bytes (registros en 4, longitud de cabecera en 8, longitud de
    /// registro en 10), descriptores de 32 bytes hasta 0x0D (nombre en 0-10, longitud en 16) y
    /// registros que empiezan con la marca de borrado ('*').
    /// </summary>
    private static Dictionary<string, byte[]> LeerPrimerRegistro(byte[] dbf)
    {
        int registros = BitConverter.ToInt32(dbf, 4);
        int largoCabecera = BitConverter.ToInt16(dbf, 8);
        int largoRegistro = BitConverter.ToInt16(dbf, 10);

        var campos = new List<(string Nombre, int Largo)>();
        for (var pos = 32; dbf[pos] != 0x0D; pos += 32)
        {
            var nombre = Latin1.GetString(dbf, pos, 11).TrimEnd('\0', ' ').ToUpperInvariant();
            campos.Add((nombre, dbf[pos + 16]));
        }

        for (var r = 0; r < registros; r++)
        {
            var inicio = largoCabecera + r * largoRegistro;
            if (dbf[inicio] == (byte)'*') continue;
            var valores = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            var pos = inicio + 1;
            foreach (var (nombre, largo) in campos)
            {
                valores[nombre] = dbf.AsSpan(pos, largo).ToArray();
                pos += largo;
            }
            return valores;
        }
        throw new InvalidDataException("El archivo no tiene registros vigentes.");
    }

    private static byte[] TrimBytes(byte[] valor)
    {
        var largo = valor.Length;
        while (largo > 0 && (valor[largo - 1] == (byte)' ' || valor[largo - 1] == 0)) largo--;
        return valor.AsSpan(0, largo).ToArray();
    }
}
