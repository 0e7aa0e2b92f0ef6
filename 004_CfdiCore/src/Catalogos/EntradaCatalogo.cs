using System;
using System.Collections.Generic;

namespace Cfdi.Core.Catalogos;

/// <summary>
/// Registro de un catálogo SAT. La representación es
/// neutral: cada catálogo llena un subconjunto de campos.
/// </summary>
public sealed record EntradaCatalogo(
    string Clave,
    string Descripcion,
    DateTime VigenteDesde,
    DateTime? VigenteHasta = null,
    int? Decimales = null,
    string? AplicaA = null,
    string? Umt = null,
    string? PatronCuentaOrdenante = null,
    string? PatronCuentaBeneficiario = null,
    IReadOnlyList<string>? RegimenesReceptor = null);
