/*
 * Turns the install context into an ordered step list. The first step is always a folder check and
 * the last a connection check.
 */
namespace Cfdi.Core.Estaciones;

public static class PlanInstalacion
{
    public static IReadOnlyList<PasoInstalacion> Construir(ContextoInstalacion ctx)
    {
        var pasos = new List<PasoInstalacion> { PasoInstalacion.VerificarCarpeta };
        // A backup is added only for a legacy install that is not our shim. For example,
        // ExisteLegado=true and LegadoEsNuestroShim=false gives six steps, and any other
        // combination gives five.
        if (ctx.ExisteLegado && !ctx.LegadoEsNuestroShim) pasos.Add(PasoInstalacion.RespaldarLegado);
        pasos.Add(PasoInstalacion.CopiarShim);
        pasos.Add(PasoInstalacion.CopiarCert);
        pasos.Add(PasoInstalacion.EscribirConfig);
        pasos.Add(PasoInstalacion.VerificarConexion);
        return pasos;
    }
}
