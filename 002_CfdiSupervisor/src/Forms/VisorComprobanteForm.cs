/*
 * Window that shows one comprobante from the grid. On first display it opens a service scope and
 * asks the stamped repository for the row's type and folio. When an XML exists, it reads the QR
 * URL and the document from that XML, and the status line shows the UUID. Otherwise it loads the
 * ERP record for Factura, Pago or Documento and builds a preview from it. Traslado, other types or
 * a missing record leave the view null. Any exception ends up as the status text.
 */
namespace Cfdi.Supervisor.Forms;

using System.Text;
using Cfdi.Admin.Forms;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Cfdi.Supervisor.Servicios;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Visor del comprobante seleccionado: su representación en <see cref="PanelDocumento"/>, leída del
/// XML timbrado con su QR de verificación, o armada desde el ERP como vista previa si aún no se timbra.
/// </summary>
internal sealed class VisorComprobanteForm : Form
{
    private readonly IServiceProvider _sp;
    private readonly CfdiResumenDto _fila;
    private readonly PanelDocumento _panel = new();
    private readonly Label _lblEstado = new()
    {
        Dock = DockStyle.Top,
        Height = 26,
        Font = Estilos.Base(),
        ForeColor = Estilos.Tenue,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(12, 0, 0, 0),
    };

    public VisorComprobanteForm(IServiceProvider sp, CfdiResumenDto fila)
    {
        ArgumentNullException.ThrowIfNull(sp);
        ArgumentNullException.ThrowIfNull(fila);
        _sp = sp;
        _fila = fila;

        Text = $"{GridCfdis.EtiquetaTipo(fila.Tipo)} {GridCfdis.FolioConFiscal(fila.Serie, fila.Folio)}";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(760, 480);
        Size = new Size(1000, 720);
        BackColor = Estilos.Superficie;
        Font = Estilos.Base();
        Controls.Add(_panel);
        Controls.Add(_lblEstado);
        // Loading waits until the window is visible, so "Leyendo el comprobante…" is seen.
        // ConfigureAwait(true) keeps the continuation on the UI thread that owns the controls.
        Shown += async (_, _) => await CargarAsync().ConfigureAwait(true);
    }

    private async Task CargarAsync()
    {
        _lblEstado.Text = "Leyendo el comprobante…";
        try
        {
            // The scope is disposed when the method returns, so the scoped repositories live only
            // for this load.
            using var scope = _sp.CreateScope();
            var servicios = scope.ServiceProvider;
            var timbre = await servicios.GetRequiredService<IRepositorioCfdiTimbrado>()
                .ObtenerAsync(_fila.Tipo, _fila.Folio, CancellationToken.None).ConfigureAwait(true);
            // A null result, or one without XML, falls through to the ERP preview.
            if (timbre?.TieneXml == true)
            {
                // The extractor takes bytes, so the same XML string is encoded as UTF-8 for it and
                // then parsed again by the reader.
                var qr = ExtractorTimbreFiscal.Extraer(Encoding.UTF8.GetBytes(timbre.XmlCfdi)).QrUrl;
                _panel.Cargar(LectorXmlComprobante.Leer(timbre.XmlCfdi), qr);
                _lblEstado.Text = "UUID " + timbre.Uuid;
                return;
            }

            // Not stamped yet: the ERP's own data, shown as a preview. Traslado has no preview.
            ComprobanteVista? vista = _fila.Tipo switch
            {
                TipoComprobante.Factura => await servicios.GetRequiredService<IRepositorioFactura>()
                    .ObtenerAsync(_fila.Folio).ConfigureAwait(true) is { } f ? VistaDesdeFactura.Construir(f) : null,
                TipoComprobante.Pago => await servicios.GetRequiredService<IRepositorioPago>()
                    .ObtenerAsync(_fila.Folio).ConfigureAwait(true) is { } p ? VistaDesdePago.Construir(p) : null,
                TipoComprobante.Documento => await servicios.GetRequiredService<IRepositorioDocumento>()
                    .ObtenerAsync(_fila.Folio).ConfigureAwait(true) is { } d ? VistaDesdeDocumento.Construir(d) : null,
                _ => null,
            };
            // The view may be null when the type has no preview or the record wasn't found. The
            // status still reads "Sin timbrar."
            _panel.Cargar(vista);
            _lblEstado.Text = "Sin timbrar.";
        }
        catch (Exception ex)
        {
            // Only the message is shown, and the window stays open.
            _lblEstado.Text = "Error al leer el comprobante: " + ex.Message;
        }
    }
}
