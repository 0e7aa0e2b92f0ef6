using System.Globalization;
using System.Linq;
using System.Text;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-REC-006 — El <c>Receptor.Nombre</c> interpretado por el SAT no tolera
/// minúsculas, vocales acentuadas (áà éèë íìï óòö úùü) ni el carácter "pipe" (|).
/// La Ñ mayúscula sí se permite. Cita del SAT:
///
/// <blockquote>
/// "El Receptor.Nombre interpretado por el SAT no presenta minúsculas,
/// vocales acentuadas ni Pipe (|). La única vocal acentuada aceptada es la Ñ,
/// ya sea tanto en mayúscula como en minúscula."
/// </blockquote>
///
/// <para>
/// Detectamos tres clases de caracteres inválidos:
/// (a) cualquier carácter que sea <em>letra minúscula</em> Unicode,
/// (b) cualquier letra con mark diacrítico (acento) salvo la Ñ,
/// (c) el carácter pipe <c>|</c>.
/// La Ñ mayúscula pasa. Mayúsculas acentuadas (ÁÉÍÓÚ) también se rechazan
/// porque el SAT las considera "no uppercase" — el nombre debe coincidir al pie de letra
/// con la Constancia de Situación Fiscal, donde las letras vienen sin acento.
/// </para>
///
/// <para>
/// Excepción: los RFC genéricos XAXX010101000 / XEXX010101000 sí admiten minúsculas
/// porque el "Nombre" no es realmente un nombre fiscal, sino un literal descriptivo.
/// Ver el validation list del SAT.
/// </para>
/// </summary>
public sealed class ReglaReceptorNombreUppercase : IReglaSat
{
    private const string RfcGenericoNacional = "XAXX010101000";
    private const string RfcGenericoExtranjero = "XEXX010101000";

    public string Codigo => "CFDI40-F-REC-006";
    public string Descripcion => "Receptor.Nombre no puede traer minúsculas, acentos (salvo Ñ) ni el pipe |.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura || ctx.Factura is null)
        {
            return false;
        }
        // A null RFC becomes empty, which is not generic, so a missing RFC still gets its name
        // checked.
        var rfc = ctx.Factura.Receptor.Rfc ?? string.Empty;
        return rfc != RfcGenericoNacional && rfc != RfcGenericoExtranjero;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var nombre = factura.Receptor.Nombre ?? string.Empty;

        // Distinct keeps each bad character once; for example "Peña|Ló" gives "eña|ó" in
        // first-seen order.
        var caracteresInvalidos = nombre.Where(EsProhibido).Distinct().ToArray();
        if (caracteresInvalidos.Length == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: "Receptor.Nombre '" + nombre + "' contiene caracteres no permitidos por SAT " +
                     "(minúsculas, acentos o el pipe |). Debe ir tal cual la Constancia de Situación Fiscal.",
            xpath: "/cfdi:Comprobante/cfdi:Receptor/@Nombre",
            datos: new Dictionary<string, object>
            {
                ["rfcReceptor"] = factura.Receptor.Rfc ?? string.Empty,
                ["nombre"] = nombre,
                ["caracteresInvalidos"] = new string(caracteresInvalidos)
            });
    }

    private static bool EsProhibido(char c)
    {
        // Pipe siempre prohibido.
        if (c == '|')
        {
            return true;
        }

        // Cualquier letra minúscula (Unicode-aware).
        if (char.IsLower(c))
        {
            // This runs before the Ñ check, so a lowercase ñ is rejected even though the quoted
            // SAT text accepts it.
            return true;
        }

        // Ñ mayúscula permitida: se evalúa antes del check de combinación.
        if (c == 'Ñ')
        {
            return false;
        }

        // Para el resto de caracteres no ASCII: si tiene un mark de acento (mayúscula o
        // minúscula), lo rechazamos. Letras y dígitos ASCII siguen su camino.
        if (c < 128)
        {
            // ASCII characters that are not lowercase or pipe (digits, uppercase, punctuation)
            // always pass.
            return false;
        }

        // Normalizamos a NFD para detectar combinación letra + acento. Si tras descomponer
        // hay un mark NonSpacing, era una vocal acentuada y debe rechazarse.
        var descompuesto = c.ToString().Normalize(NormalizationForm.FormD);
        // Only a single char is decomposed, so a name already in NFD form has its combining accent
        // as a separate char, and that accent is caught here as a NonSpacingMark.
        return descompuesto.Any(d => CharUnicodeInfo.GetUnicodeCategory(d) == UnicodeCategory.NonSpacingMark);
    }
}
