using System.Text;
using Cfdi.Core;
using Cfdi.Core.Pac;
using Microsoft.Extensions.Options;

namespace Cfdi.Pac.Edicom.Diagnostico;

/// <summary>Escribe cada expediente de cancelación a su propio archivo de texto en disco.</summary>
/// <remarks>
/// Un archivo por folio, no un acumulado: así se pueden comparar los expedientes lado a lado sin
/// secretos ni PFX. Si el directorio no está configurado no se escribe nada, y cualquier falla al
/// escribir se ignora para no afectar la cancelación.
/// </remarks>
internal sealed class EscritorVolcadoCancelacionArchivo : IEscritorVolcadoCancelacion
{
    readonly OpcionesPacEdicom _opciones;

    public EscritorVolcadoCancelacionArchivo(IOptions<OpcionesPacEdicom> opciones)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        _opciones = opciones.Value;
    }

    /// <inheritdoc />
    public void Escribir(ExpedienteCancelacion expediente)
    {
        // Any failure while writing the dump is swallowed, so a full disk or a denied path never
        // interrupts the cancellation that called this.
        try
        {
            string directorio = _opciones.DirectorioVolcadoCancelacion;
            // An empty or whitespace directory turns dumping off entirely; nothing is created on
            // disk.
            if (string.IsNullOrWhiteSpace(directorio))
            {
                return;
            }

            // Environment variables in the configured path are expanded, so a value like %TEMP%
            // resolves per machine.
            string destino = Environment.ExpandEnvironmentVariables(directorio);
            Directory.CreateDirectory(destino);
            // One timestamp feeds both the file name and the header, so the two always agree.
            DateTimeOffset ahora = DateTimeOffset.Now;
            File.WriteAllText(Path.Combine(destino, NombreArchivo(expediente, ahora)), Formatear(expediente, ahora), Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// `cancel-&lt;uuid&gt;-&lt;aaaaMMdd-HHmmss&gt;-&lt;6 hex&gt;.txt`: ordenar la carpeta es ordenar cronológicamente
    /// (el UUID solo no desempata si se cancela el mismo CFDI dos veces); el hex evita que dos
    /// escrituras en el mismo segundo pisen el archivo.
    /// </summary>
    internal static string NombreArchivo(ExpedienteCancelacion exp, DateTimeOffset ahora)
    {
        // Six hex characters from a new GUID tell apart two dumps of the same UUID written in the
        // same second.
        string azar = Guid.NewGuid().ToString("N")[..6];
        return $"cancel-{exp.Uuid}-{ahora:yyyyMMdd-HHmmss}-{azar}.txt";
    }

    internal static string Formatear(ExpedienteCancelacion exp, DateTimeOffset ahora)
    {
        StringBuilder sb = new();
        // An attempt with no outcome also counts as rejected, so it is counted separately here to
        // avoid reporting it twice.
        int rechazos = exp.Intentos.Count(i => i.Cerrado && i.Rechazado);
        int sinDesenlace = exp.Intentos.Count(i => !i.Cerrado);
        string intentos = $"{exp.Intentos.Count} ({rechazos} rechazado(s)"
            + (sinDesenlace > 0 ? $", {sinDesenlace} sin desenlace" : string.Empty)
            + ")";

        sb.AppendLine("CANCELACIÓN — expediente de diagnóstico");
        sb.AppendLine($"Fecha            : {Fecha(ahora)}");
        sb.AppendLine($"UUID             : {exp.Uuid}");
        sb.AppendLine($"RFC emisor       : {exp.RfcEmisor}      RFC receptor : {exp.RfcReceptor ?? "(sin dato)"}");
        sb.AppendLine($"Total            : {exp.Total}                 Motivo       : {exp.Motivo}");
        sb.AppendLine($"Ambiente         : {(exp.EsAmbientePruebas ? "pruebas" : "producción")}        Sustitución  : {exp.FolioSustitucion ?? "(ninguna)"}");
        sb.AppendLine($"Aplicación       : {"cfdi"} {InfoAplicacion.Version}");
        sb.AppendLine($"Intentos         : {intentos}");
        sb.AppendLine();
        sb.AppendLine("PETICIÓN (idéntica en todos los intentos; secretos redactados)");
        sb.AppendLine(exp.EnvelopeRedactado);

        foreach (IntentoCancelacion i in exp.Intentos)
        {
            sb.AppendLine();
            // Duration uses N0 grouping, so 12345 ms prints as "12,345" under an English culture;
            // the separator follows the current culture.
            sb.AppendLine($"--- INTENTO {i.Numero} — {i.Inicio:HH:mm:ss.fff} — {i.DuracionMs:N0} ms — {Desenlace(i)} ---");
            // A null status means no response was recorded, whether or not a failure was noted.
            if (i.HttpStatus is null)
            {
                sb.AppendLine("sin respuesta (la petición no llegó a completarse)");
            }
            else
            {
                sb.AppendLine($"HTTP {i.HttpStatus}");
                sb.AppendLine($"Encabezados: {i.Encabezados}");
            }

            if (i.Falla is not null)
            {
                sb.AppendLine($"Falla: {i.Falla}");
            }

            if (i.Cuerpo is not null)
            {
                sb.AppendLine(i.Cuerpo);
            }
        }

        return sb.ToString();
    }

    static string Desenlace(IntentoCancelacion i) => !i.Cerrado
        ? "SIN DESENLACE"
        : (i.Rechazado ? "RECHAZADO" : "ACEPTADO");

    static readonly string[] MesesEs = ["Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic"];

    /// <summary>
    /// Month names come from a fixed table rather than the culture, so the header reads the same on
    /// any machine, e.g. "05 Mar 2024 14:07".
    /// </summary>
    static string Fecha(DateTimeOffset f) => $"{f.Day:00} {MesesEs[f.Month - 1]} {f.Year:0000} {f.Hour:00}:{f.Minute:00}";
}
