namespace Cfdi.Core.Modelo;

/// <summary>Información de las mercancías del traslado.</summary>
public sealed record MercanciasDto(
    decimal PesoBrutoTotal,
    string UnidadPeso,
    int NumTotalMercancias,
    IReadOnlyList<MercanciaDto> Mercancias,
    AutotransporteDto Autotransporte);

/// <summary>Mercancía o material transportado.</summary>
public sealed record MercanciaDto(
    string BienesTransp,
    string Descripcion,
    decimal Cantidad,
    string ClaveUnidad,
    decimal PesoEnKg,
    string Moneda,
    decimal ValorMercancia,
    string? MaterialPeligroso = null,
    string? CveMaterialPeligroso = null,
    string? Embalaje = null,
    string? DescripEmbalaje = null);

/// <summary>Datos del autotransporte de carga.</summary>
public sealed record AutotransporteDto(
    string PermSCT,
    string NumPermisoSCT,
    IdentificacionVehicularDto IdentificacionVehicular,
    SegurosDto Seguros,
    IReadOnlyList<RemolqueDto>? Remolques = null);

/// <summary>Remolque o semirremolque.</summary>
public sealed record RemolqueDto(
    string SubTipoRem,
    string Placa);

/// <summary>Identificación vehicular.</summary>
public sealed record IdentificacionVehicularDto(
    string ConfigVehicular,
    string PlacaVM,
    int AnioModeloVM,
    decimal PesoBrutoVehicular);
