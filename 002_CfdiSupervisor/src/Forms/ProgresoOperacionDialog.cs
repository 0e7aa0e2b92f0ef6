/*
 * Shows progress for a batch operation over a list of items and then becomes a per-item results
 * summary, without doing any of the work itself. The caller creates it with a verb and a total,
 * calls ActualizarProgreso as each item finishes, and calls MostrarResumen once at the end with
 * one row per item. Cancelar only disables itself, relabels the status and raises CancelarClick,
 * so actually stopping is up to the subscriber. The title bar has no close button and Cerrar stays
 * hidden until the summary is shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Cfdi.Admin.Forms;

namespace Cfdi.Supervisor.Forms
{
    /// <summary>
    /// Diálogo de progreso **genérico** para las operaciones por lote de la bandeja (cancelar, reintentar…):
    /// barra 1-de-N, Cancelar, y al terminar un resumen con el resultado de cada comprobante.
    /// </summary>
    internal sealed class ProgresoOperacionDialog : Form
    {
        /// <summary>
        /// Kept so ActualizarProgreso can rebuild the status text with the caller's verb, e.g.
        /// "Reintentando 4 de 10: …".
        /// </summary>
        private readonly string _verbo;
        private readonly Label _lblEstado;
        private readonly ProgressBar _barra;
        private readonly Button _btnCancelar;
        private readonly Button _btnCerrar;
        private readonly DataGridView _gridResumen;

        /// <summary>El usuario pidió cancelar: detener después del comprobante actual.</summary>
        public event EventHandler? CancelarClick;

        /// <param name="verbo">"Cancelando", "Reintentando"…</param>
        /// <param name="total">Comprobantes del lote.</param>
        public ProgresoOperacionDialog(string verbo, int total)
        {
            _verbo = verbo;
            Text = verbo;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            // Removes the title-bar controls so the window is not closed from the title bar in the
            // middle of a batch; Cerrar becomes the way out once the summary appears.
            ControlBox = false;
            BackColor = Estilos.Fondo;
            ClientSize = new System.Drawing.Size(560, 380);
            Font = Estilos.Base();

            // With total 0 no counter is shown; otherwise N0 groups digits per the current
            // culture, so 1500 may read "1,500".
            _lblEstado = new Label
            {
                Text = total > 0 ? $"{verbo} 1 de {total:N0}…" : "Sin comprobantes por procesar.",
                ForeColor = Estilos.TextoFuerte,
                Font = Estilos.Negrita(),
                AutoSize = true,
                // Wraps a long summary inside the dialog; unwrapped it widened the layout and pushed
                // Cerrar, the dialog's only way out, off the window.
                MaximumSize = new System.Drawing.Size(520, 0),
                Margin = new Padding(0, 0, 0, 8),
            };

            // Maximum is raised to at least 1 because total may be 0; ActualizarProgreso later
            // reads N back from this Maximum instead of keeping total separately.
            _barra = new ProgressBar { Minimum = 0, Maximum = System.Math.Max(total, 1), Value = 0, Width = 500, Height = 22 };

            // Hidden until MostrarResumen decides whether there are rows to show.
            _gridResumen = new DataGridView
            {
                Dock = DockStyle.Fill,
                Visible = false,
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
            // FillWeight 90/90/260 splits the width about 20%/20%/60% (90/440, 260/440), leaving
            // Detalle the room for longer messages.
            _gridResumen.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Folio", FillWeight = 90 });
            _gridResumen.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Resultado", FillWeight = 90 });
            _gridResumen.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Detalle", FillWeight = 260 });

            _btnCancelar = new Button { Text = "Cancelar", Width = 110, Height = 34 };
            Estilos.Secundaria(_btnCancelar);
            // The button is disabled before the event is raised, so it cannot be clicked again
            // while disabled; the status changes at once even though work stops only when the
            // subscriber acts.
            _btnCancelar.Click += (_, _) =>
            {
                _btnCancelar.Enabled = false;
                _lblEstado.Text = "Cancelando…";
                CancelarClick?.Invoke(this, EventArgs.Empty);
            };

            _btnCerrar = new Button { Text = "Cerrar", Width = 110, Height = 34, Visible = false };
            Estilos.Primaria(_btnCerrar);
            _btnCerrar.Click += (_, _) => Close();

            // Right-to-left flow puts the first-added Cerrar at the right edge; because the shown
            // code keeps only one of the two buttons visible at a time, whichever is visible sits
            // at the right.
            var botones = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom };
            botones.Controls.Add(_btnCerrar);
            botones.Controls.Add(_btnCancelar);

            // Status and bar rows size to their content, the grid row takes all the remaining
            // height, and the buttons row sizes to its content at the bottom.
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

        /// <summary>Un comprobante del lote terminó.</summary>
        public void ActualizarProgreso(int completados, string descripcion)
        {
            // completados counts finished items; clamping keeps Value inside the bar's range,
            // since ProgressBar throws ArgumentOutOfRangeException above Maximum.
            _barra.Value = System.Math.Min(completados, _barra.Maximum);
            // The text names the next item, completados + 1, capped at N: with 10 items and
            // completados 10 it reads "10 de 10", not "11 de 10".
            _lblEstado.Text = $"{_verbo} {System.Math.Min(completados + 1, _barra.Maximum):N0} de {_barra.Maximum:N0}: {descripcion}";
        }

        /// <summary>Terminó el lote: muestra el resumen por comprobante y cambia a "Cerrar".</summary>
        public void MostrarResumen(string encabezado, IReadOnlyList<ResumenOperacionFila> filas)
        {
            _lblEstado.Text = encabezado;
            _barra.Visible = false;
            _btnCancelar.Visible = false;
            _btnCerrar.Visible = true;
            // With no rows the grid stays hidden, so an empty batch shows only the heading and
            // Cerrar.
            _gridResumen.Visible = filas.Count > 0;
            foreach (var f in filas)
            {
                // Values go in the column order set in the constructor: Folio, Resultado, Detalle.
                _gridResumen.Rows.Add(f.Folio, f.Resultado, f.Detalle);
            }
        }

        /// <summary>
        /// Internal accessors expose the controls to code in the same assembly without making the
        /// fields public.
        /// </summary>
        internal DataGridView GridResumen => _gridResumen;

        internal Button BtnCerrar => _btnCerrar;

        internal Button BtnCancelar => _btnCancelar;
    }
}
