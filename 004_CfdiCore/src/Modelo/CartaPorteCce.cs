/*
 * Immutable positional records for emitter, receiver, owner, recipient, address and goods data,
 * where emitter, receiver and recipient nest DomicilioCceDto values. Records compare by value, but
 * list fields compare by reference.
 */
using System.Collections.Generic;

namespace Cfdi.Core.Modelo;

public sealed record EmisorCceDto(
    string                Curp,
    DomicilioCceDto       Domicilio);

public sealed record ReceptorCceDto(
    string                NumRegIdTrib,
    DomicilioCceDto       Domicilio);

public sealed record PropietarioCceDto(
    string                NumRegIdTrib,
    string                ResidenciaFiscal);

/// <summary>
/// One recipient can hold several addresses, and both identifiers may be null.
/// </summary>
public sealed record DestinatarioCceDto(
    string?               NumRegIdTrib,   // opcional
    string?               Nombre,         // opcional
    IReadOnlyList<DomicilioCceDto> Domicilios);

/// <summary>
/// Only Municipio, Estado and Pais are non-nullable, so every other part of an address may be null.
/// </summary>
public sealed record DomicilioCceDto(
    string?               Calle,
    string?               NumeroExterior,
    string?               NumeroInterior,
    string?               Colonia,
    string?               Localidad,
    string?               Referencia,
    string                Municipio,
    string                Estado,
    string                Pais,
    string?               CodigoPostal);

/// <summary>
/// ValorDolares is the only required amount. DescripcionesEspecificas defaults to null when
/// omitted, so readers must check for null rather than expect an empty list.
/// </summary>
public sealed record MercanciaCceDto(
    string?               NoIdentificacion,
    string                FraccionArancelaria,
    decimal?              CantidadAduana,       // opcional
    string?               UnidadAduana,
    decimal?              ValorUnitarioAduana,  // opcional
    decimal               ValorDolares,
    IReadOnlyList<DescripcionEspecificaCceDto>? DescripcionesEspecificas = null); // opcional
