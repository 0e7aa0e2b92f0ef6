/*
 * Checks the rules the Supervisor applies to a selection before stamping or changing a date, the
 * 72-hour window for a new date, and how PanelFiltros turns its inputs into filters, using summary
 * rows that differ only in type and fiscal state.
 */
using Cfdi.Core.Modelo;
using Cfdi.Supervisor.Forms;
using Cfdi.Supervisor.Servicios;

namespace Cfdi.Supervisor.Tests;

public sealed class ReglasTests
{
    /// <summary>
    /// Every row gets folio 1, series "A", the current time and a total of 100 MXN, so only the
    /// comprobante type and fiscal state separate the rows.
    /// </summary>
    private static CfdiResumenDto Fila(TipoComprobante tipo, EstadoFiscalCfdi estado)
        => new(tipo, 1, "A", DateTime.Now, "Receptor", "XAXX010101000", 100m, "MXN", string.Empty, estado);

    [Fact]
    public void Timbrar_se_niega_con_el_servicio_local_activo_con_filas_ya_timbradas_o_sin_seleccion()
    {
        // A single unstamped traslado is allowed while the local service is off and refused once
        // it is on.
        var local = new[] { Fila(TipoComprobante.Traslado, EstadoFiscalCfdi.SinTimbrar) };

        Assert.True(ReglasTimbrado.PuedeTimbrar(local, servicioLocalActivo: false));
        Assert.False(ReglasTimbrado.PuedeTimbrar(local, servicioLocalActivo: true));
        // One row that is already Vigente refuses the whole selection, and an empty selection is
        // refused too.
        Assert.False(ReglasTimbrado.PuedeTimbrar([local[0], Fila(TipoComprobante.Factura, EstadoFiscalCfdi.Vigente)], false));
        Assert.False(ReglasTimbrado.PuedeTimbrar([], false));
    }

    [Fact]
    public void Cambiar_fecha_se_niega_fuera_de_factura_y_pago_sin_timbrar()
    {
        var factura = Fila(TipoComprobante.Factura, EstadoFiscalCfdi.SinTimbrar);

        // An unstamped factura and an unstamped pago may change date together, but adding a
        // traslado or a stamped factura refuses the whole selection, and so does an empty one.
        Assert.True(ReglasCambioFecha.PuedeCambiarFecha([factura, Fila(TipoComprobante.Pago, EstadoFiscalCfdi.SinTimbrar)]));
        Assert.False(ReglasCambioFecha.PuedeCambiarFecha([factura, Fila(TipoComprobante.Traslado, EstadoFiscalCfdi.SinTimbrar)]));
        Assert.False(ReglasCambioFecha.PuedeCambiarFecha([factura, Fila(TipoComprobante.Factura, EstadoFiscalCfdi.Vigente)]));
        Assert.False(ReglasCambioFecha.PuedeCambiarFecha([]));
    }

    [Fact]
    public void La_fecha_nueva_se_niega_a_mas_de_72_horas_de_ahora()
    {
        var ahora = new DateTime(2026, 5, 4, 10, 0, 0);

        // ValidarFecha gives null when the date is accepted and a message otherwise: exactly 72
        // hours back passes, 73 hours back names "72h", and 73 hours ahead names "futuro".
        Assert.Null(ReglasCambioFecha.ValidarFecha(ahora.AddHours(-72), ahora));
        Assert.Contains("72h", ReglasCambioFecha.ValidarFecha(ahora.AddHours(-73), ahora));
        Assert.Contains("futuro", ReglasCambioFecha.ValidarFecha(ahora.AddHours(73), ahora));
    }

    [Fact]
    public void Los_filtros_piden_pendientes_o_todos_segun_el_radio_y_sin_sucursal_no_hay_filtro()
    {
        var desde = new DateOnly(2026, 5, 1);
        var hasta = new DateOnly(2026, 5, 4);

        Assert.Equal(EstadoFiltro.Pendientes, PanelFiltros.EnsamblarFiltros("EKU9003173C9", [TipoComprobante.Factura], desde, hasta, soloPendientes: true).Estado);
        var todos = PanelFiltros.EnsamblarFiltros("EKU9003173C9", [TipoComprobante.Factura], desde, hasta, soloPendientes: false, mostrarCanceladas: true);
        Assert.Equal((EstadoFiltro.Todos, true), (todos.Estado, todos.MostrarCanceladas));

        using var panel = new PanelFiltros();
        Assert.Null(panel.ConstruirFiltros());
    }
}
