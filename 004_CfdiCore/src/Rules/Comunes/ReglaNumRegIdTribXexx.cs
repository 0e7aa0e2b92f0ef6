using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla de reclasificación — CFDI40-COM-NRT-001 (esencial CASH-FIRO).
/// Cuando el receptor tiene RFC <c>XEXX010101000</c> (RFC genérico para extranjeros)
/// Y declara una residencia fiscal diferente de México (<c>ResidenciaFiscal != MEX</c>),
/// el atributo <c>NumRegIdTrib</c> es OBLIGATORIO.
///
/// <para>
/// <b>Origen:</b> la regla estaba cableada en el código legado como
/// <c>throw InvalidOperationException</c> dentro del constructor del Comprobante.
/// Aquí se reclasifica como un plugin <see cref="IReglaSat"/> reusable que vive
/// junto a las demás reglas COM cross-cutting, no acoplada a UI WinForms.
/// </para>
///
/// <para>
/// <b>Por qué importa:</b> el NumRegIdTrib es el identificador fiscal que el
/// residente EXTRANJERO tiene en su país y se declara en el CFDI para identificar
/// al contribuyente detrás del RFC genérico.
/// </para>
///
/// <para>
/// <b>Aplicabilidad:</b> si RFC receptor != XEXX, o si ResidenciaFiscal = MEX,
/// la regla no aplica.
/// </para>
///
/// <para>
/// <b>Cobertura:</b> Factura, Documento, Pago y Traslado (todos los que tienen Receptor).
/// </para>
/// </summary>
public sealed class ReglaNumRegIdTribXexx : IReglaSat
{
    /// <summary>RFC genérico que el SAT asigna a extranjeros sin RFC mexicano.</summary>
    private const string RfcGenericoExtranjero = "XEXX010101000";

    /// <summary>Clave de la residencia fiscal México (catálogo c_PaisResidencia SAT).</summary>
    private const string ClaveMexico = "MEX";

    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-NRT-001";

    /// <inheritdoc />
    public string Descripcion => $"El NumRegIdTrib es obligatorio cuando el receptor es {RfcGenericoExtranjero} y su ResidenciaFiscal no es MEX.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        // Types without a receptor, or a null DTO, mean the rule does not apply.
        var receptor = ExtraerReceptor(ctx);
        if (receptor is null) return false;

        // A null RFC is compared as empty so it never matches the generic foreign RFC.
        if (!string.Equals(receptor.Rfc ?? string.Empty, RfcGenericoExtranjero, StringComparison.Ordinal))
            return false;

        // Si la residencia fiscal del receptor es México, NumRegIdTrib no aplica.
        return !string.Equals(receptor.ResidenciaFiscal ?? string.Empty, ClaveMexico, StringComparison.Ordinal);
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var receptor = ExtraerReceptor(ctx)!;

        // A value of only spaces counts as empty and fails.
        if (!string.IsNullOrWhiteSpace(receptor.NumRegIdTrib ?? string.Empty))
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Receptor con RFC genérico extranjero '{RfcGenericoExtranjero}' y " +
            $"ResidenciaFiscal '{receptor.ResidenciaFiscal}' debe declarar NumRegIdTrib " +
            $"(no puede venir vacío).",
            null,
            new Dictionary<string, object>
            {
                ["rfcReceptor"] = receptor.Rfc ?? string.Empty,
                ["residenciaFiscal"] = receptor.ResidenciaFiscal ?? string.Empty
            });
    }

    /// <summary>
    /// Unlike some sibling rules, Pago is included here.
    /// </summary>
    private static ReceptorDto? ExtraerReceptor(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura when ctx.Factura is not null => ctx.Factura.Receptor,
        TipoComprobante.Documento when ctx.Documento is not null => ctx.Documento.Receptor,
        TipoComprobante.Pago when ctx.Pago is not null => ctx.Pago.Receptor,
        TipoComprobante.Traslado when ctx.Traslado is not null => ctx.Traslado.Receptor,
        _ => null
    };
}
