using Cfdi.Core.Modelo;

namespace Cfdi.Core.Rules.Pago;

public sealed partial class ReglaImpuestoDrTasaCuotaConImporte
{
    /// <summary>
    /// Adds one failure per Tasa or Cuota tax of the list that lacks TasaOCuotaDR or ImporteDR;
    /// the positions in the message are 1-based.
    /// </summary>
    private static void ValidarLista(IReadOnlyList<ImpuestoDto> lista, string nombre, int iPago, int iDr, List<string> fallas)
    {
        foreach (var imp in lista)
        {
            if (!FactoresConImporte.Contains(imp.TipoFactor)) continue;
            if (imp.TasaOCuota is null)
            {
                fallas.Add($"Pago #{iPago}, DocumentoRelacionado #{iDr}, {nombre} (Impuesto={imp.Clave}, TipoFactor={imp.TipoFactor}): falta TasaOCuotaDR.");
            }
            // ImporteDR is a plain decimal, so an absent amount reads as 0; a zero rate legitimately
            // gives a zero amount.
            if (imp.TasaOCuota is > 0m && imp.Importe == 0m)
            {
                fallas.Add($"Pago #{iPago}, DocumentoRelacionado #{iDr}, {nombre} (Impuesto={imp.Clave}, TipoFactor={imp.TipoFactor}): falta ImporteDR.");
            }
        }
    }
}
