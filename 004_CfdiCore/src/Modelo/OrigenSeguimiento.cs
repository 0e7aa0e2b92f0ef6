namespace Cfdi.Core.Modelo;

/// <summary>
/// Cómo entró una cancelación a la bitácora: solicitada por este sistema (V2), adoptada
/// de lo que el ERP marcó cancelado, o auditada por el barrido retroactivo.
/// </summary>
public enum OrigenSeguimiento
{
    V2,
    Adoptada,
    Retro,
}
