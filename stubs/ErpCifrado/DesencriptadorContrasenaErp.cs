// Stand-in for the ERP's password cipher. The ERP's algorithm is not in this tree and can't be had,
// so this hands the stored text back unchanged (read as Latin-1). Compiled into Cfdi.Core.
using System.Text;

namespace Cfdi.Core.Servicios;

/// <summary>Stand-in: devuelve la contraseña guardada tal cual, sin descifrar nada.</summary>
public static class DesencriptadorContrasenaErp
{
    public static string Descifrar(byte[] contrasenaCifrada)
    {
        ArgumentNullException.ThrowIfNull(contrasenaCifrada);
        return Encoding.GetEncoding(28591).GetString(contrasenaCifrada);
    }
}
