/*
 * For invoices whose receiver RFC is one of the two generic values, requires the receiver's
 * DomicilioFiscalReceptor to equal LugarExpedicion. AplicaA tests the RFC with exact,
 * case-sensitive equality. Validar trims both values, then requires them to be equal and
 * non-empty; any other case is a fatal failure that reports the RFC and both trimmed values.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura
{
    public sealed class ReglaDomicilioReceptorIgualLugarExpedicionGenericos : IReglaSat
    {
        public string Codigo => "CFDI40-F-DOM-002";
        public string Descripcion => "DomicilioFiscalReceptor debe coincidir con LugarExpedicion cuando el RFC Receptor es genérico (XAXX/XEXX).";
        public CategoriaRegla Categoria => CategoriaRegla.Factura;
        public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

        public bool AplicaA(ContextoCfdi ctx)
        {
            if (ctx.Tipo != TipoComprobante.Factura || ctx.Factura is null) return false;
            var rfc = ctx.Factura.Receptor.Rfc;
            // Only these two exact strings activate the rule; lowercase or padded variants do not.
            return rfc == "XAXX010101000" || rfc == "XEXX010101000";
        }

        public ResultadoRegla Validar(ContextoCfdi ctx)
        {
            var f = ctx.Factura!;
            // Trimming and null-to-empty conversion mean "12345 " matches "12345", and a missing
            // value becomes "".
            var dom = f.Receptor.DomicilioFiscalReceptor?.Trim() ?? string.Empty;
            var lexp = f.LugarExpedicion?.Trim() ?? string.Empty;

            // The length check makes two empty values fail rather than count as a match.
            if (string.Equals(dom, lexp, StringComparison.Ordinal) && dom.Length > 0)
            {
                return ResultadoRegla.Ok(Codigo);
            }

            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"DomicilioFiscalReceptor='{dom}' debe coincidir con LugarExpedicion='{lexp}' " +
                $"cuando el RFC Receptor es genérico ({f.Receptor.Rfc}).",
                "/cfdi:Comprobante/cfdi:Receptor/@DomicilioFiscalReceptor",
                new Dictionary<string, object?>
                {
                    ["rfcReceptor"] = f.Receptor.Rfc,
                    ["domicilioFiscalReceptor"] = dom,
                    ["lugarExpedicion"] = lexp,
                });
        }
    }
}
