/*
 * Chooses the SAT reason code and substitute UUID for a cancellation from what the ERP captured,
 * or returns a refusal with a message.
 */
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

public sealed record DecisionMotivoCancelacion(
	bool Procede,
	string Motivo,
	string? Sustituto,
	string? Error
);

public static class ReglaMotivoCancelacionErp
{
	public static DecisionMotivoCancelacion Decidir(
		TipoComprobante tipo,
		int folio,
		MotivoCapturadoErp? capturado
	)
	{
		// Anything other than a Factura, or a Factura with nothing captured, falls back to 02.
		if (tipo != TipoComprobante.Factura || capturado is null)
		{
			return Procede(MotivosCancelacion.PorOmision);
		}

		var motivo = capturado.MotivoSat?.Trim();

		// Null, blank or unknown codes such as "05" also fall back to 02 instead of refusing.
		if (!MotivosCancelacion.EsValido(motivo))
		{
			return Procede(MotivosCancelacion.PorOmision);
		}

		if (motivo != "01")
		{
			return Procede(motivo!);
		}

		// Reason 01 needs a positive related folio; zero or negative counts as missing.
		if (capturado.FolioRelacionado is null || capturado.FolioRelacionado <= 0)
		{
			return Niega(
				$"El ERP capturó motivo 01 (con sustitución) para la Factura {Folio(folio)}, pero no tiene factura "
				+ $"sustituta (factura_relacionada vacía). No se llamó al PAC: mandar 02 declararía al SAT un motivo "
				+ $"distinto del capturado."
			);
		}

		var uuidRelacionado = capturado.UuidRelacionado?.Trim();

		// The substitute must already have a UUID, which is returned as Sustituto.
		if (string.IsNullOrEmpty(uuidRelacionado))
		{
			return Niega(
				$"El ERP capturó motivo 01 para la Factura {Folio(folio)} con la sustituta {Folio(capturado.FolioRelacionado!.Value)}, "
				+ $"pero esa sustituta no tiene UUID: hay que timbrarla "
				+ $"antes de cancelar. No se llamó al PAC."
			);
		}

		return new DecisionMotivoCancelacion(true, "01", uuidRelacionado, null);
	}

	private static DecisionMotivoCancelacion Procede(string motivo) => new(true, motivo, null, null);

	private static DecisionMotivoCancelacion Niega(string error) => new(false, string.Empty, null, error);

	/// <summary>
	/// Uses invariant thousands separators, e.g. 12345 becomes 12,345.
	/// </summary>
	private static string Folio(int n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
}
