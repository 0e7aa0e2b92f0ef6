/*
 * Opens a window that loads and shows the stamped XML of one item chosen in the bandeja. The
 * constructor only sets the title and layout. Loading starts when the form is first shown: it
 * resolves IRepositorioCfdiTimbrado from a new DI scope and passes the XML and a suggested file
 * name to the shared PanelXml. A status line above the panel reports the load in progress, the
 * UUID, a not-stamped message or the error text.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cfdi.Admin.Forms;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Microsoft.Extensions.DependencyInjection;

namespace Cfdi.Supervisor.Forms
{
    /// <summary>
    /// Ventana con el <b>XML timbrado</b> del CFDI seleccionado en la bandeja.
    /// El cuerpo es el <see cref="PanelXml"/> compartido.
    /// </summary>
    internal sealed class VerXmlForm : Form
    {
        private readonly IServiceProvider _sp;
        private readonly CfdiResumenDto _resumen;
        private readonly PanelXml _panel = new();
        private readonly Label _lblEstado = new()
        {
            Dock = DockStyle.Top,
            Height = 26,
            Font = Estilos.Base(),
            ForeColor = Estilos.Tenue,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 0, 0),
        };

        public VerXmlForm(IServiceProvider sp, CfdiResumenDto resumen)
        {
            _sp = sp ?? throw new ArgumentNullException(nameof(sp));
            _resumen = resumen ?? throw new ArgumentNullException(nameof(resumen));

            // A blank serie is omitted; otherwise it is trimmed and appended, so serie " A " ends
            // the title with " · A".
            string serie = string.IsNullOrWhiteSpace(resumen.Serie) ? string.Empty : " · " + resumen.Serie.Trim();
            Text = $"XML · {resumen.Tipo} {GridCfdis.FormatearFolio(resumen.Folio)}{serie}";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(760, 480);
            Size = new Size(980, 660);
            BackColor = Estilos.Superficie;
            Font = Estilos.Base();

            Controls.Add(_panel);
            Controls.Add(_lblEstado);

            // Loading waits for Shown, so the window is visible before the repository call;
            // ConfigureAwait(true) resumes on the UI thread, which the later control updates need.
            Shown += async (_, _) => await CargarAsync().ConfigureAwait(true);
        }

        private async Task CargarAsync()
        {
            _lblEstado.Text = "Leyendo el XML…";
            try
            {
                // Each load gets its own scope for resolving the repository, and the scope is
                // disposed when the method exits.
                using var scope = _sp.CreateScope();
                var timbre = await scope.ServiceProvider.GetRequiredService<IRepositorioCfdiTimbrado>()
                    .ObtenerAsync(_resumen.Tipo, _resumen.Folio, System.Threading.CancellationToken.None).ConfigureAwait(true);
                // A null timbre hands null XML and a null UUID to the panel and to NombreArchivo.
                _panel.Cargar(timbre?.XmlCfdi, PanelXml.NombreArchivo(_resumen.Tipo, _resumen.Folio, timbre?.Uuid));
                // The "== true" comparison treats a null timbre the same as one without XML.
                _lblEstado.Text = timbre?.TieneXml == true
                    ? "UUID " + timbre.Uuid
                    : "Este comprobante no tiene XML: no ha sido timbrado.";
            }
            catch (Exception ex)
            {
                // Any failure, including a missing repository registration from
                // GetRequiredService, is shown in the status line instead of escaping the async
                // Shown handler.
                _lblEstado.Text = "Error al leer el XML: " + ex.Message;
            }
        }
    }
}
