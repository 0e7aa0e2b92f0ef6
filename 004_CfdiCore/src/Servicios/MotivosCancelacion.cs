/*
 * Lists the accepted cancellation reason codes and classifies a captured reason.
 */
namespace Cfdi.Core.Servicios;

public static class MotivosCancelacion
{
	public const string PorOmision = "02";
	public const string DesdeErp = "";
	private static readonly string[] Validos = { "01", "02", "03", "04" };

	/// <summary>
	/// Matching is exact, so padded values like " 02" fail; ReglaMotivoCancelacionErp trims first.
	/// </summary>
	public static bool EsValido(string? motivo) => motivo is not null && Array.IndexOf(Validos, motivo) >= 0;

	public static bool EsDesdeErp(string? motivo) => string.IsNullOrWhiteSpace(motivo);
}
