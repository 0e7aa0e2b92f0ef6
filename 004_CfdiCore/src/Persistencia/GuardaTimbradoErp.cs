using Microsoft.Data.SqlClient;
using System.Data;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Construye el batch SQL que persiste un CFDI timbrado mediante el SP indicado
/// y añade el XML timbrado como parámetro del comando.
/// </summary>
internal static class GuardaTimbradoErp
{
    /// <summary>Literal SQL del <see cref="SqlParameter"/> del XML en el batch.</summary>
    internal const string ParamXml = "@bXML";

    /// <summary>
    /// Cuerpo del batch de persistencia. Convierte el XML a texto y ejecuta el SP por
    /// nombre, pasando <paramref name="paramFolio"/> como parámetro de folio.
    /// </summary>
    internal static string ConstruirBatch(string sp, string paramFolio) =>
        $"DECLARE @cXML VARCHAR(MAX) = CONVERT(VARCHAR(MAX), {ParamXml});\r\n" +
        $"EXEC {sp}\r\n" +
        $"     @{paramFolio} = @{paramFolio},\r\n" +
        $"     @cUUID        = @cUUID,\r\n" +
        $"     @cFecha       = @cFecha,\r\n" +
        $"     @cCertificado = @cCertificado,\r\n" +
        $"     @cCadena      = @cCadena,\r\n" +
        $"     @cSello_SAT   = @cSello_SAT,\r\n" +
        $"     @cSello_CFD   = @cSello_CFD,\r\n" +
        $"     @cQR          = @cQR,\r\n" +
        $"     @cXML         = @cXML,\r\n" +
        $"     @lExito       = @lExito OUTPUT;";

    /// <summary>
    /// Añade como parámetro el XML timbrado (<c>varbinary(max)</c>) al comando.
    /// </summary>
    internal static SqlParameter AgregarXml(SqlCommand cmd, byte[] xmlTimbrado)
    {
        ArgumentNullException.ThrowIfNull(cmd);
        ArgumentNullException.ThrowIfNull(xmlTimbrado);

        // A size of -1 maps to varbinary(max). The bytes are sent unchanged, and the batch
        // converts them to VARCHAR(MAX) before calling the procedure.
        var p = new SqlParameter(ParamXml, SqlDbType.VarBinary, -1) { Value = xmlTimbrado };
        // The name comes from ParamXml, so it matches the batch text. The caller must still add
        // the remaining parameters, including @lExito as output.
        cmd.Parameters.Add(p);
        return p;
    }
}
