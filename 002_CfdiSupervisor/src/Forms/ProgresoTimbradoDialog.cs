/*
 * Shows progress for a batch of stamping (timbrado) operations and then a table with each item's
 * outcome. The caller passes the total, feeds ProgresoTimbradoLote snapshots to ActualizarProgreso
 * as items finish, and ends with MostrarResumen, which derives the success and failure counts from
 * the ResultadoTimbradoLote list itself. Cancelar disables itself and raises CancelarClick;
 * stopping is left to whoever handles the event. In both the status line and the table, the folio
 * text comes from GridCfdis.FolioConFiscal applied to the item's serie and folio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Cfdi.Admin.Forms;
using Cfdi.Supervisor.Servicios;

namespace Cfdi.Supervisor.Forms
{
    /// <summary>
    /// Diálogo de progreso del **timbrado por lote**: una barra 1-de-N, un botón **Cancelar** (detiene después del
    /// comprobante actual) y, al terminar, un resumen de resultados. Este diálogo solo presenta y se cierra.
    /// Sin lógica de negocio.
    /// </summary>
    internal sealed class ProgresoTimbradoDialog : Form
    {
        private readonly Label _lblEstado;
        private readonly ProgressBar _barra;
        private readonly Button _btnCancelar;
        private readonly Button _btnCerrar;
        private readonly DataGridView _gridResumen;

        /// <summary>El usuario pidió cancelar: detener después del comprobante actual (cooperativo).</summary>
        public event EventHandler? CancelarClick;

        /// <param name="total">Cantidad de comprobantes del lote (para el máximo de la barra y el "n de N").</param>
        public ProgresoTimbradoDialog(int total)
        {
            Text = "Timbrando…";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false; // no se cierra con la X a media operación, solo con Cancelar
            BackColor = Estilos.Fondo;
            ClientSize = new System.Drawing.Size(560, 380);
            Font = Estilos.Base();

            // With total 0 the label says there is nothing to stamp; otherwise it starts at item
            // 1, with the count printed unformatted.
            _lblEstado = new Label
            {
                Text = total > 0 ? $"Timbrando 1 de {total}…" : "Sin comprobantes por timbrar.",
                ForeColor = Estilos.TextoFuerte,
                Font = Estilos.Negrita(),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8),
            };

            // Maximum is kept at least 1 because total may be 0; ActualizarProgreso clamps Value
            // against it.
            _barra = new ProgressBar { Minimum = 0, Maximum = System.Math.Max(total, 1), Value = 0, Width = 500, Height = 22 };

            // The grid stays hidden while stamping is in progress, so the table area is empty
            // until MostrarResumen.
            _gridResumen = new DataGridView
            {
                Dock = DockStyle.Fill,
                Visible = false, // aparece al terminar
                BackgroundColor = Estilos.Superficie,
                BorderStyle = BorderStyle.None,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false,
                Font = Estilos.Base(),
            };
            _gridResumen.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Folio", FillWeight = 90 });
            _gridResumen.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Resultado", FillWeight = 90 });
            // The third column holds the UUID on success and the error message on failure, so its
            // header names both.
            _gridResumen.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "UUID / error", FillWeight = 260 });

            _btnCancelar = new Button { Text = "Cancelar", Width = 110, Height = 34 };
            Estilos.Secundaria(_btnCancelar);
            // Disabling first means further clicks raise nothing while it stays disabled; the
            // "Cancelando…" text appears at once, even though stopping depends on the handler.
            _btnCancelar.Click += (_, _) =>
            {
                _btnCancelar.Enabled = false;
                _lblEstado.Text = "Cancelando…";
                CancelarClick?.Invoke(this, EventArgs.Empty);
            };

            _btnCerrar = new Button { Text = "Cerrar", Width = 110, Height = 34, Visible = false };
            Estilos.Primaria(_btnCerrar);
            _btnCerrar.Click += (_, _) => Close();

            // Right-to-left flow places the first-added Cerrar at the right edge; the shown code
            // keeps only one of the two buttons visible at a time.
            var botones = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom };
            botones.Controls.Add(_btnCerrar);
            botones.Controls.Add(_btnCancelar);

            // Status and bar size to their content, the grid fills the remaining height, and the
            // buttons sit in the last auto-sized row.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(16), BackColor = Estilos.Fondo };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(_lblEstado, 0, 0);
            layout.Controls.Add(_barra, 0, 1);
            layout.Controls.Add(_gridResumen, 0, 2);
            layout.Controls.Add(botones, 0, 3);
            Controls.Add(layout);
        }

        /// <summary>Actualiza la barra y el texto: "Timbrando 3 de 12: FAC 00005".</summary>
        public void ActualizarProgreso(ProgresoTimbradoLote p)
        {
            // Clamping avoids the ArgumentOutOfRangeException that ProgressBar throws when Value
            // exceeds Maximum.
            _barra.Value = System.Math.Min(p.Completados, _barra.Maximum);
            // Completados + 1 is the item now being stamped, whose type and folio come from
            // ObjetivoActual, and N comes from p.Total rather than the bar's Maximum: Completados
            // 0 with Total 12 reads "Timbrando 1 de 12".
            _lblEstado.Text = $"Timbrando {p.Completados + 1} de {p.Total}: {p.ObjetivoActual.Tipo} {GridCfdis.FolioConFiscal(p.ObjetivoActual.Serie, p.ObjetivoActual.Folio)}";
        }

        /// <summary>Termina el lote: muestra un resumen por comprobante (éxitos/errores) y cambia a "Cerrar".</summary>
        public void MostrarResumen(IReadOnlyList<ResultadoTimbradoLote> resultados)
        {
            // Only Exito counts as a success and every other result counts as failed: 7 results
            // with 5 successes give "5 timbrado(s), 2 fallido(s) de 7". The total is the count of
            // results passed in, not the constructor's total.
            int ok = resultados.Count(r => r.Exito);
            int err = resultados.Count - ok;
            _lblEstado.Text = $"Terminado: {ok} timbrado(s), {err} fallido(s) de {resultados.Count}.";

            _barra.Visible = false;
            _btnCancelar.Visible = false;
            _btnCerrar.Visible = true;
            // Shown regardless of the count, so an empty list leaves a table with headers only.
            _gridResumen.Visible = true;

            foreach (var r in resultados)
            {
                // Each row shows the formatted folio, OK or Error, and the UUID or the error
                // message, depending on Exito.
                _gridResumen.Rows.Add(GridCfdis.FolioConFiscal(r.Objetivo.Serie, r.Objetivo.Folio), r.Exito ? "OK" : "Error", r.Exito ? r.Uuid : r.MensajeError);
            }
        }

        /// <summary>
        /// Internal accessors give code in the same assembly access to the controls while the
        /// fields stay private.
        /// </summary>
        internal DataGridView GridResumen => _gridResumen;

        internal Button BtnCerrar => _btnCerrar;

        internal Button BtnCancelar => _btnCancelar;
    }
}
