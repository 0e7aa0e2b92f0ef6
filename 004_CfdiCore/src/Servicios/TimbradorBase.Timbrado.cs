using Cfdi.Core.Pac;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Servicios;

public abstract partial class TimbradorBase<TDto>
{
    private Task<ResultadoTimbrado> TimbrarInternoAsync(
        int folio, AmbientePacSolicitado ambiente, RelacionSolicitada? relacion, CancellationToken ct)
        => throw new NotSupportedException("El flujo de timbrado (TimbrarInternoAsync) aún no está en esta versión.");
}
