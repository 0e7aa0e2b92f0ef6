namespace Cfdi.Core.Persistencia;

/// <summary>Resultado de un auto-chequeo del flujo de cancelación; <paramref name="Ok"/>=false si no aprobó.</summary>
public sealed record ResultadoAutoChequeo(bool Ok, string Mensaje);
