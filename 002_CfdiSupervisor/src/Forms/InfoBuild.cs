using Cfdi.Core;

namespace Cfdi.Supervisor.Forms;

/// <summary>Sello del ejecutable para los títulos de ventana: versión y fecha del build.</summary>
internal static class InfoBuild
{
    /// <summary>"&lt;versión&gt; · build &lt;fecha&gt;", de <see cref="InfoAplicacion"/>.</summary>
    public static string Sello() => $"{InfoAplicacion.Version} · build {InfoAplicacion.FechaBuildTexto}";
}
