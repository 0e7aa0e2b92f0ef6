using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Valida que el UsoCFDI declarado sea compatible con la persona receptora (física vs moral).
/// Se deriva del RFC: 12 chars → moral, 13 chars → física. Se consulta
/// <see cref="ICatalogoUsoCfdi.AplicaA"/> para obtener "fisica"/"moral"/"ambos".
///
/// Skip: XAXX010101000 (público en general) y XEXX010101000 (extranjero sin RFC).
/// Para estos RFCs no hay derivación de persona fiable.
/// </summary>
public sealed class ReglaUsoCfdiSegunPersonaReceptor : IReglaSat
{
    /// <summary>
    /// Catalogue lookup used to learn which kind of recipient a UsoCFDI accepts; the constructor
    /// rejects null.
    /// </summary>
    private readonly ICatalogoUsoCfdi _catUso;

    private const string RfcGenericoNacional = "XAXX010101000";
    private const string RfcGenericoExtranjero = "XEXX010101000";

    public ReglaUsoCfdiSegunPersonaReceptor(ICatalogoUsoCfdi catUso)
    {
        ArgumentNullException.ThrowIfNull(catUso);
        _catUso = catUso;
    }

    public string Codigo => "CFDI40-F-USO-002";
    public string Descripcion => "UsoCFDI compatible con persona física/moral del receptor.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        // A null RFC becomes empty, so the length switch below yields null and the rule passes
        // instead of throwing.
        var rfc = f.Receptor.Rfc ?? string.Empty;

        // RFCs genéricos: skip.
        if (rfc == RfcGenericoNacional || rfc == RfcGenericoExtranjero)
            return ResultadoRegla.Ok(Codigo);

        // Length is the only signal used: 12 characters means legal entity ("moral"), 13 means
        // natural person ("fisica"), e.g. a 13-character RFC gives "fisica".
        var personaReceptor = rfc.Length switch
        {
            12 => "moral",
            13 => "fisica",
            _  => null
        };

        if (personaReceptor is null)
            return ResultadoRegla.Ok(Codigo); // RFC malformado: lo detecta otra regla de formato.

        // The catalogue value is compared ordinally, so it must be exactly "ambos", "fisica" or
        // "moral" in lower case; any other spelling fails.
        var personaAceptada = _catUso.AplicaA(f.UsoCFDI);
        if (personaAceptada is null)
            return ResultadoRegla.Ok(Codigo); // Fail-safe: catálogo desconocido.

        // "ambos" accepts either kind of recipient; otherwise the accepted kind must equal the
        // kind derived from the RFC.
        if (string.Equals(personaAceptada, "ambos", StringComparison.Ordinal) ||
            string.Equals(personaAceptada, personaReceptor, StringComparison.Ordinal))
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"UsoCFDI={f.UsoCFDI} requiere persona '{personaAceptada}', pero RFC={rfc} es '{personaReceptor}'.",
            datos: new Dictionary<string, object?>
            {
                ["usoCfdi"] = f.UsoCFDI,
                ["aplicaA"] = personaAceptada,
                ["rfc"] = rfc,
                ["personaDerivada"] = personaReceptor
            });
    }
}
