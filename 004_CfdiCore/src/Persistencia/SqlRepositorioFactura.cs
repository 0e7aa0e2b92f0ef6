/*
 * Reads one invoice from the ERP's SQL Server database and turns its header, lines and optional
 * foreign-trade data into a FacturaDto. ObtenerAsync runs the header query first and then picks
 * one of three branches. An advance invoice uses its own line table when that table has rows;
 * otherwise it becomes one synthetic concept built from Anticipos_clientes; any other invoice
 * reads its regular lines. Static caches shared by every instance hold the schema probes per
 * server and database, and each public method opens its own connection and disposes it in a
 * finally block. It also stores the stamped CFDI through the ERP stored procedure and looks up
 * UUIDs, folios and cancellation data in Facturas_CFDI.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using Cfdi.Core.Modelo;
using Cfdi.Core.Configuracion;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Implementación de IRepositorioFactura que extrae la cabecera de Facturas_Clientes
/// y sus detalles, y devuelve un FacturaDto listo para mapear.
///
/// Notas sobre los queries:
///   - La moneda de Facturas_Clientes se traduce a la clave SAT vía dbo.Nombre_Moneda_SAT.
///   - El código postal de expedición sale del domicilio de la sucursal
///     (dbo.Folio_Domicilio_Sucursal).
///   - UUID y fecha de timbrado vienen de Facturas_CFDI, si la factura ya se timbró.
/// </summary>
public sealed class SqlRepositorioFactura : IRepositorioFactura
{
    /// <summary>
    /// Header query, with one row expected per folio. The inner joins to Sucursales,
    /// Nombres_Comerciales and Clientes, plus the es_remision = 0 filter, mean a missing branch,
    /// trade name or client, or a remission, returns no row, and ObtenerAsync then returns null.
    /// The address, country and Facturas_CFDI joins are LEFT joins, so a missing postal code or an
    /// unstamped invoice gives NULL columns instead of dropping the row. RFCs lose their spaces,
    /// names are upper-cased, the issuer regime defaults to 601, and es_anticipo is forced to 0
    /// when NULL.
    /// </summary>
    private const string SqlCabecero = @"SELECT
    f.factura,
    serie                     = s.prefijo_folio_fiscal,
    folio                     = dbo.Folio_Numerico_Fiscal(f.fiscal),
    fecha                     = ISNULL(f.fecha_cfdi, f.fecha_factura),
    fiscal                    = f.fiscal,
    metodo_SAT                = f.metodo_SAT,
    forma_SAT                 = f.forma_SAT,
    moneda                    = dbo.Nombre_Moneda_SAT(f.moneda),
    moneda_origen             = f.moneda,
    tipo_cambio               = f.tipo_cambio,
    es_contado                = f.es_contado,
    dias_credito              = f.dias_credito,
    tasa_retencion            = f.tasa_retencion,
    tasa_retencion_isr        = f.tasa_retencion_isr,
    uso_SAT                   = f.uso_SAT,
    rfc_emisor                = REPLACE(n.RFC, ' ', ''),
    nombre_emisor             = UPPER(n.nombre_comercial),
    regimen_emisor            = ISNULL(n.regimen_SAT, '601'),
    serie_certificado_SAT     = n.serie_certificado_SAT,
    lugar_expedicion          = de.codigo_postal,
    rfc_receptor              = REPLACE(c.rfc, ' ', ''),
    nombre_receptor           = UPPER(c.nombre_cliente),
    cliente_complemento       = ISNULL(c.complemento, ''),
    regimen_receptor          = c.regimen_SAT,
    domicilio_receptor_CP     = dr.codigo_postal,
    tax_id_receptor           = c.tax_id,
    pais_receptor_SAT         = pr.pais_SAT,
    estado_actual             = f.estado_actual,
    es_remision               = f.es_remision,
    es_anticipo               = ISNULL(f.es_anticipo, 0),
    tiene_CFD                 = f.tiene_CFD,
    UUID                      = fc.fiscal,
    fecha_timbrado            = fc.fecha_certificacion,
    -- Sustitución (CfdiRelacionados TipoRelacion 04). Al refacturar, el ERP
    -- reusa ESTE folio para la factura corregida y deja en factura_anterior
    -- el folio de la copia cancelada, que es la que se quedó con el CFDI
    -- viejo: Inserta_Factura_Cancelada_2016 hace
    --   UPDATE Facturas_CFDI SET factura = @nFactura_Cancelada
    -- o sea MUEVE la fila fiscal. Por eso el UUID del predecesor se busca
    -- por factura_anterior y no por este folio. En refacturación encadenada
    -- (una factura refacturada dos veces) factura_anterior apunta al gemelo
    -- MAS RECIENTE, que es justo el CFDI que se está sustituyendo.
    uuid_sustituido           = (SELECT TOP 1 ant.fiscal
                                 FROM   Facturas_CFDI ant
                                 WHERE  ant.factura = f.factura_anterior
                                 AND    ant.fiscal IS NOT NULL)
FROM    Facturas_Clientes f
JOIN    Sucursales              s   ON f.sucursal      = s.sucursal
JOIN    Nombres_Comerciales     n   ON s.comercial     = n.comercial
JOIN    Clientes                c   ON f.cliente       = c.cliente
LEFT JOIN Domicilios            de  ON de.domicilio    = dbo.Folio_Domicilio_Sucursal(f.sucursal)
LEFT JOIN Domicilios            dr  ON dr.domicilio    = dbo.Domicilio_Cliente_Principal(f.cliente)
LEFT JOIN Ciudades              cdr ON cdr.ciudad      = dr.ciudad
LEFT JOIN Estados               er  ON er.estado       = cdr.estado
LEFT JOIN Paises                pr  ON pr.pais         = er.pais
LEFT JOIN Facturas_CFDI         fc  ON fc.factura      = f.factura
WHERE   f.factura       = @nFactura
AND     f.es_remision   = 0;";

    /// <summary>
    /// Marker in SqlDetallesPlantilla that ConstruirSqlDetalles replaces with either the
    /// Articulos.es_exento_IVA column or a constant false bit.
    /// </summary>
    private const string TokenExento = "/*__EXENTO__*/";
    /// <summary>
    /// Marca en <c>SqlDetallesPlantilla</c> del paso 3 de la cascada de descripción:
    /// el renglón de <c>Detalles_Facturas_Anticipos</c>, tabla que puede faltar.
    /// </summary>
    private const string TokenRenglonAnticipo = "/*__RENGLON_ANTICIPO__*/";

    /// <summary>
    /// Subconsulta que ocupa el lugar de <c>TokenRenglonAnticipo</c> cuando la tabla
    /// <c>Detalles_Facturas_Anticipos</c> existe en la base.
    /// </summary>
    private const string SqlNombreRenglonAnticipo = @"(SELECT TOP 1 NULLIF(RTRIM(da.nombre_articulo), '') FROM Detalles_Facturas_Anticipos da WHERE da.factura = d.factura AND da.numero_linea = d.numero_linea)";

    /// <summary>
    /// Template only: its two markers are SQL comments, so run as is the COALESCE would have an
    /// empty argument and es_exento_IVA an empty expression. It must always pass through
    /// ConstruirSqlDetalles. Only lines with cantidad &gt; 0 and precio_pactado &gt; 0 are
    /// returned, ordered by numero_linea, and OUTER APPLY with TOP 1 keeps one row per invoice line
    /// even when several orders feed it. The description cascade stops at the first non-blank
    /// value, e.g. a blank invoice line with a filled order line yields the order text.
    /// </summary>
    private const string SqlDetallesPlantilla = @"SELECT
    d.numero_linea,
    d.articulo                                   AS no_identificacion,
    clave_prod_serv           = ISNULL(NULLIF(a.producto_SAT, ''),
                                       dbo.Clave_Articulo_SAT(d.articulo, f.sucursal)),
    -- Cascada de dbo.Nombre_Articulo_Pedido_2017, la que usan los SP legacy
    -- Trae_Factura_CFDI_40 y TRAE_FACTURA_40_OBROVAN. Portada aqui y no llamada:
    -- la funcion esta cifrada y su version puede variar por cliente.
    --   1. el renglon de la factura (lo que el usuario capturo al facturar);
    --   2. el renglon del pedido que se facturo (el primero por folio de pedido);
    --   3. el renglon de Detalles_Facturas_Anticipos (token: la tabla puede faltar);
    --   4. pedido en otro idioma: Articulos.descripcion_ingles;
    --   5. dbo.Nombre_Articulo, el nombre del catalogo que arma todo el ERP;
    --   6. Articulos.nombre_articulo, red final.
    -- Dos diferencias deliberadas contra la funcion: NULLIF+RTRIM en cada paso
    -- (la funcion solo salta NULL y dejaba pasar '' hasta el rechazo del XSD), y
    -- sin el tope de 150 caracteres de Nombre_Articulo_Idioma en el paso 5.
    -- Caso que lo origino: Obrovan, Factura 891,755 (12 Oct 2026), cuyo renglon
    -- trae la orden de compra del cliente y v2 emitio solo el nombre del catalogo.
    descripcion               = COALESCE(
                                    NULLIF(RTRIM(d.nombre_articulo), ''),
                                    NULLIF(RTRIM(dpc.nombre_articulo), ''),
                                    /*__RENGLON_ANTICIPO__*/,
                                    CASE WHEN pc.idioma IS NOT NULL
                                          AND pc.idioma <> N'Español'
                                         THEN NULLIF(RTRIM(a.descripcion_ingles), '')
                                    END,
                                    NULLIF(dbo.Nombre_Articulo(d.articulo), ''),
                                    a.nombre_articulo),
    es_exento_IVA             = /*__EXENTO__*/,
    -- Fallback 'EA' (Elemento): el catálogo Unidades_Medida de varios clientes
    -- trae unidad_SAT NULL (Obrovan: 8 unidades sin clave, 999 artículos). El SP
    -- legacy Trae_Factura_CFDI_40 proyecta ISNULL(u.unidad_SAT, 'EA') y por eso
    -- timbraba; sin el fallback MapeoFactura aborta con ""clave_unidad es
    -- obligatoria"" y la factura queda detenida. NULLIF cubre además la cadena
    -- vacía, que el SP legacy dejaba pasar hasta el rechazo del PAC.
    clave_unidad      = ISNULL(NULLIF(u.unidad_SAT, ''), 'EA'),
    u.nombre_unidad                              AS unidad,
    d.cantidad,
    precio_unitario           = d.precio_pactado,
    precio_unitario_ME        = d.precio_pactado_ME,
    d.tasa_impuesto,
    d.tasa_IEPS,
    impuesto_IEPS             = d.impuesto_IEPS,
    impuesto_IEPS_ME          = d.impuesto_IEPS_ME,
    -- Descuento por concepto (UNITARIO; C# multiplica por cantidad)
    anticipos_aplicados       = d.anticipos_aplicados,
    anticipos_aplicados_ME    = d.anticipos_aplicados_ME,
    tasa_retencion_MO         = d.tasa_retencion_MO,
    clave_catastral           = d.clave_catastral
FROM    Detalles_Facturas_Clientes d
JOIN    Facturas_Clientes f ON d.factura       = f.factura
JOIN    Articulos        a ON d.articulo      = a.articulo
JOIN    Unidades_Medida  u ON a.unidad_medida = u.unidad_medida
-- TOP 1 por pedido, igual que la funcion legacy: un renglon de factura puede
-- venir de varios pedidos y no debe multiplicar el concepto.
OUTER APPLY (SELECT TOP 1 pf.pedido, pf.numero_linea
             FROM   Detalles_Pedidos_Facturados pf
             WHERE  pf.factura              = d.factura
             AND    pf.numero_linea_factura = d.numero_linea
             ORDER BY pf.pedido) pf
LEFT JOIN Pedidos_Clientes          pc  ON pc.pedido        = pf.pedido
LEFT JOIN Detalles_Pedidos_Clientes dpc ON dpc.pedido       = pf.pedido
                                       AND dpc.numero_linea = pf.numero_linea
WHERE   d.factura            = @nFactura
AND     d.cantidad           > 0
AND     d.precio_pactado     > 0
ORDER BY d.numero_linea;";

    /// <summary>
    /// Line query for an advance invoice that has rows in Detalles_Facturas_Anticipos. It projects
    /// the same column names as the regular query so the same mapper can read either result.
    /// anticipos_aplicados is forced to zero and clave_catastral to NULL, since this table supplies
    /// neither. Its description cascade starts with the regular invoice line that has the same
    /// numero_linea, looked up by subquery, then the order line, then this table's own text. The
    /// same cantidad and price filters apply.
    /// </summary>
    private const string SqlDetallesAnticipoConPartidas = @"SELECT
    d.numero_linea,
    d.articulo                                   AS no_identificacion,
    clave_prod_serv        = ISNULL(NULLIF(a.producto_SAT, ''),
                                    dbo.Clave_Articulo_SAT(d.articulo, f.sucursal)),
    -- Misma cascada que la query normal (dbo.Nombre_Articulo_Pedido_2017), en
    -- el orden de la funcion: renglon de Detalles_Facturas_Clientes, renglon
    -- del pedido, renglon de anticipo (esta tabla), ingles, catalogo.
    -- COALESCE y NO ISNULL: ISNULL devuelve el tipo del PRIMER argumento
    -- (d.nombre_articulo es char(250)), asi que truncaria en silencio a 250 el
    -- nombre del catalogo, que es varchar(max). COALESCE es un CASE y resuelve
    -- al tipo de mayor precedencia, o sea varchar(max).
    descripcion            = COALESCE(
                                 (SELECT TOP 1 NULLIF(RTRIM(dfc.nombre_articulo), '')
                                  FROM   Detalles_Facturas_Clientes dfc
                                  WHERE  dfc.factura      = d.factura
                                  AND    dfc.numero_linea = d.numero_linea),
                                 NULLIF(RTRIM(dpc.nombre_articulo), ''),
                                 NULLIF(RTRIM(d.nombre_articulo), ''),
                                 CASE WHEN pc.idioma IS NOT NULL
                                       AND pc.idioma <> N'Español'
                                      THEN NULLIF(RTRIM(a.descripcion_ingles), '')
                                 END,
                                 NULLIF(dbo.Nombre_Articulo(d.articulo), ''),
                                 a.nombre_articulo),
    es_exento_IVA          = d.es_exento,
    clave_unidad           = ISNULL(NULLIF(u.unidad_SAT, ''), 'EA'),
    u.nombre_unidad                              AS unidad,
    d.cantidad,
    precio_unitario        = d.precio_pactado,
    precio_unitario_ME     = d.precio_pactado_me,
    d.tasa_impuesto,
    d.tasa_IEPS,
    impuesto_IEPS          = d.impuesto_IEPS,
    impuesto_IEPS_ME       = d.impuesto_IEPS_ME,
    anticipos_aplicados    = CAST(0 AS DECIMAL(18,8)),
    anticipos_aplicados_ME = CAST(0 AS DECIMAL(18,8)),
    tasa_retencion_MO      = d.tasa_retencion_mo,
    clave_catastral        = CAST(NULL AS VARCHAR(150))
FROM    Detalles_Facturas_Anticipos d
JOIN    Facturas_Clientes f ON d.factura       = f.factura
JOIN    Articulos        a ON d.articulo      = a.articulo
JOIN    Unidades_Medida  u ON a.unidad_medida = u.unidad_medida
OUTER APPLY (SELECT TOP 1 pf.pedido, pf.numero_linea
             FROM   Detalles_Pedidos_Facturados pf
             WHERE  pf.factura              = d.factura
             AND    pf.numero_linea_factura = d.numero_linea
             ORDER BY pf.pedido) pf
LEFT JOIN Pedidos_Clientes          pc  ON pc.pedido        = pf.pedido
LEFT JOIN Detalles_Pedidos_Clientes dpc ON dpc.pedido       = pf.pedido
                                       AND dpc.numero_linea = pf.numero_linea
WHERE   d.factura        = @nFactura
AND     d.cantidad       > 0
AND     d.precio_pactado > 0
ORDER BY d.numero_linea;";

    /// <summary>
    /// Counts raw rows with no joins or filters. Comparing this count with the rows the projected
    /// query returns shows whether joins or zero quantities dropped all of them.
    /// </summary>
    private const string SqlContarDetallesAnticipo =
        "SELECT COUNT(*) FROM Detalles_Facturas_Anticipos WHERE factura = @nFactura;";

    /// <summary>
    /// SP del ERP que persiste el CFDI timbrado.
    /// </summary>
    private const string SpGuardaTimbrada = "Guarda_Factura_Timbrada";

    /// <summary>
    /// Anticipo: importe e IVA emitidos en su momento. Una fila por factura-anticipo.
    /// </summary>
    private const string SqlAnticipo = @"SELECT TOP 1
    importe    = a.importe,
    iva        = a.IVA,
    importe_me = ISNULL(a.importe_me, 0),
    iva_me     = ISNULL(a.IVA_ME, 0)
FROM   Anticipos_clientes a
WHERE  a.factura = @nFactura;";

    /// <summary>UUIDs de los CFDIs de anticipo asociados a una factura (vía aplicaciones).</summary>
    private const string SqlUuidsAnticipo = @"SELECT DISTINCT fcant.fiscal
FROM   Aplicaciones_Anticipos_Clientes ap
JOIN   Anticipos_clientes ac   ON ac.anticipo = ap.anticipo
JOIN   Facturas_CFDI      fcant ON fcant.factura = ac.factura
WHERE  ap.factura = @nFactura
AND    fcant.fiscal IS NOT NULL
AND    ISNULL(fcant.cancelada, 0) = 0
ORDER BY fcant.fiscal;";

    /// <summary>Existencia de la columna de exentos.</summary>
    private const string SqlExisteColExento =
        "SELECT COL_LENGTH('Articulos', 'es_exento_IVA');";

    /// <summary>
    /// Existencia de la tabla de detalles de anticipo. Si OBJECT_ID es NULL, la rama de
    /// anticipo degrada al concepto sintético y el log lo advierte.
    /// </summary>
    private const string SqlExisteTablaDetallesAnticipo =
        "SELECT OBJECT_ID('dbo.Detalles_Facturas_Anticipos');";

    /// <summary>
    /// Header data for the foreign-trade complement, covering issuer and receiver addresses with
    /// SAT state, municipality and country keys. The municipality is matched by SAT state and by
    /// the branch address municipality name with trailing spaces trimmed, so a spelling that
    /// differs from Municipios_SAT leaves municipio_emisor NULL. curp_emisor is always NULL here.
    /// </summary>
    private const string SqlCceCabecero = @"SELECT
    calle_emisor     = de.calle,
    numero_emisor    = de.numero_exterior,
    estado_emisor    = ee.estado_sat,
    municipio_emisor = me.municipio_sat,
    pais_emisor      = pe.pais_SAT,
    cp_emisor        = de.codigo_postal,
    calle_cliente    = dr.calle,
    estado_cliente   = er.estado_sat,
    pais_cliente     = pr.pais_SAT,
    cp_cliente       = dr.codigo_postal,
    tax_id_receptor  = c.tax_id,
    curp_emisor      = NULL,
    rfc_emisor       = REPLACE(n.RFC, ' ', ''),
    rfc_receptor     = REPLACE(c.rfc, ' ', '')
FROM    Facturas_Clientes f
JOIN    Sucursales            s   ON f.sucursal   = s.sucursal
JOIN    Nombres_Comerciales   n   ON s.comercial  = n.comercial
JOIN    Clientes              c   ON f.cliente    = c.cliente
LEFT JOIN Domicilios          de  ON de.domicilio = dbo.Folio_Domicilio_Sucursal(f.sucursal)
LEFT JOIN Ciudades            ce  ON ce.ciudad    = de.ciudad
LEFT JOIN Estados             ee  ON ee.estado    = ce.estado
LEFT JOIN Paises              pe  ON pe.pais      = ee.pais
LEFT JOIN Municipios_SAT      me  ON me.estado_sat = ee.estado_sat AND me.nombre_municipio = RTRIM(de.municipio)
LEFT JOIN Domicilios          dr  ON dr.domicilio = dbo.Domicilio_Cliente_Principal(f.cliente)
LEFT JOIN Ciudades            cr  ON cr.ciudad    = dr.ciudad
LEFT JOIN Estados             er  ON er.estado    = cr.estado
LEFT JOIN Paises              pr  ON pr.pais      = er.pais
WHERE   f.factura = @nFactura;";

    /// <summary>
    /// Goods rows for the complement. Lines whose cantidad × precio_pactado is 0.01 or less are
    /// left out. The customs quantity is the quantity times the article weight rounded to two
    /// decimals, e.g. 3 × 1.255 kg = 3.765, which becomes 3.77.
    /// </summary>
    private const string SqlCceMercancias = @"SELECT
    d.numero_linea,
    articulo             = d.articulo,
    cantidad_aduana      = ROUND(d.cantidad * a.peso_kgs, 2),
    unidad_aduana        = dbo.Unidad_Aduana(d.articulo),
    fraccion_arancelaria = dbo.Fraccion_Arancelaria(d.articulo),
    nombre_marca         = m.nombre_marca
FROM    Detalles_Facturas_Clientes d
JOIN    Articulos a ON d.articulo = a.articulo
LEFT JOIN Marcas_Articulos m ON m.marca = a.marca
WHERE   d.factura = @nFactura
AND     d.cantidad * d.precio_pactado > 0.01
ORDER BY d.numero_linea;";

    /// <summary>
    /// Mercancías CCE de la rama de anticipo con partidas. Solo cambia la tabla
    /// de origen, por la misma razón por la que cambian los conceptos: un
    /// anticipo puede ser de exportación, y entonces sus partidas van en el
    /// nodo cce40:Mercancias igual que en cualquier otra factura.
    /// </summary>
    private const string SqlCceMercanciasAnticipo = @"SELECT
    d.numero_linea,
    articulo             = d.articulo,
    cantidad_aduana      = ROUND(d.cantidad * a.peso_kgs, 2),
    unidad_aduana        = dbo.Unidad_Aduana(d.articulo),
    fraccion_arancelaria = dbo.Fraccion_Arancelaria(d.articulo),
    nombre_marca         = m.nombre_marca
FROM    Detalles_Facturas_Anticipos d
JOIN    Articulos a ON d.articulo = a.articulo
LEFT JOIN Marcas_Articulos m ON m.marca = a.marca
WHERE   d.factura = @nFactura
AND     d.cantidad * d.precio_pactado > 0.01
ORDER BY d.numero_linea;";

    /// <summary>
    /// Connection source for the current tenant. Every public method asks it for a new connection
    /// and disposes that connection itself.
    /// </summary>
    private readonly IConexionTenant _conexion;
    /// <summary>
    /// Supplies TimeoutSegundos, which every command built here uses as its CommandTimeout.
    /// </summary>
    private readonly OpcionesBaseDatos _opciones;
    /// <summary>
    /// Foreign-trade and advance settings, resolved per issuer RFC through Para.
    /// </summary>
    private readonly OpcionesComercioExterior _opcionesCce;
    private readonly OpcionesAnticipo _opcionesAnticipo;
    private readonly ILogger<SqlRepositorioFactura> _bitacora;

    /// <summary>
    /// Returns 1 when some Facturas_CFDI row has that UUID and no row otherwise, so callers test
    /// only for presence.
    /// </summary>
    private const string SqlExisteUuid = "SELECT TOP 1 1 FROM Facturas_CFDI WHERE fiscal = @cUuid;";

    /// <summary>
    /// Fills both markers of the template. For example (false, false) gives es_exento_IVA = CAST(0
    /// AS BIT) and a NULL third step in the description cascade, while (true, true) uses
    /// a.es_exento_IVA and the advance-line subquery. The second argument defaults to true.
    /// </summary>
    internal static string ConstruirSqlDetalles(
        bool tieneColumnaExento, bool tieneTablaDetallesAnticipo = true)
    {
        // The two markers are distinct strings, so the order of the Replace calls does not change
        // the result.
        return SqlDetallesPlantilla
            .Replace(TokenExento, tieneColumnaExento ? "a.es_exento_IVA" : "CAST(0 AS BIT)")
            // Si la tabla no existe, el paso 3 de la cascada queda en NULL.
            .Replace(TokenRenglonAnticipo, tieneTablaDetallesAnticipo
                ? SqlNombreRenglonAnticipo
                : "CAST(NULL AS VARCHAR(250))");
    }

    /// <summary>
    /// Decide la rama de armado de la factura a partir de los renglones crudos de
    /// <c>Detalles_Facturas_Anticipos</c>:
    ///
    ///   anticipo + partidas  → un concepto por partida
    ///   anticipo + sin ellas → UN concepto sintético con el importe del anticipo
    ///   normal               → los renglones de la factura
    /// </summary>
    internal static RamaFactura DecidirRamaFactura(
        bool esAnticipo, int renglonesCrudosAnticipo)
    {
        // A regular invoice always takes the Normal branch, whatever the row count.
        if (!esAnticipo)
        {
            return RamaFactura.Normal;
        }

        // Zero or a negative count means there are no line rows to use, e.g. (true, 0) gives
        // AnticipoSintetico.
        if (renglonesCrudosAnticipo <= 0)
        {
            return RamaFactura.AnticipoSintetico;
        }

        // Any positive count with esAnticipo true, e.g. (true, 3), selects one concept per line
        // row.
        return RamaFactura.AnticipoConPartidas;
    }

    /// <summary>
    /// Expose the SQL text internally so it can be inspected without a database.
    /// </summary>
    internal static string SqlCabeceroTexto => SqlCabecero;
    internal static string SqlDetallesPlantillaTexto => SqlDetallesPlantilla;
    internal static string SqlDetallesAnticipoConPartidasTexto => SqlDetallesAnticipoConPartidas;
    internal static string SqlCceCabeceroTexto => SqlCceCabecero;
    internal static string SqlCceMercanciasTexto => SqlCceMercancias;
    internal static string SqlCceMercanciasAnticipoTexto => SqlCceMercanciasAnticipo;

    /// <summary>
    /// The options are read once here, so later changes to the option sources do not reach an
    /// existing instance. Any null argument throws ArgumentNullException.
    /// </summary>
    public SqlRepositorioFactura(
        IConexionTenant conexion,
        Microsoft.Extensions.Options.IOptions<OpcionesBaseDatos> opciones,
        Microsoft.Extensions.Options.IOptions<OpcionesComercioExterior> opcionesCce,
        Microsoft.Extensions.Options.IOptions<OpcionesAnticipo> opcionesAnticipo,
        ILogger<SqlRepositorioFactura> bitacora)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);
        ArgumentNullException.ThrowIfNull(opcionesCce);
        ArgumentNullException.ThrowIfNull(opcionesAnticipo);
        ArgumentNullException.ThrowIfNull(bitacora);

        _conexion = conexion;
        _opciones = opciones.Value;
        _opcionesCce = opcionesCce.Value;
        _opcionesAnticipo = opcionesAnticipo.Value;
        _bitacora = bitacora;
    }

    /// <summary>
    /// Returns null when the header query finds no row for the folio. Otherwise it maps header and
    /// lines through MapeoFactura.DesdeRows on the branch chosen by es_anticipo and the advance
    /// line rows, running every query one after another on a single connection.
    /// </summary>
    public async Task<FacturaDto?> ObtenerAsync(int folio, CancellationToken ct = default)
    {
        // Every query below reuses this connection, which the finally block disposes on success,
        // on null return and on exceptions alike.
        var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        try
        {
            // Cabecero — una sola fila esperada.
            var tablaCabecero = await EjecutarSelect(conexion, SqlCabecero, folio, ct)
                .ConfigureAwait(false);
            if (tablaCabecero.Rows.Count == 0)
            {
                // Sin factura con ese folio: el tenant no la tiene o ya fue
                // borrada del ERP. El llamador decide cómo reportarlo.
                return null;
            }
            // Only the first row is used; the query is expected to return at most one per folio.
            var cabecero = tablaCabecero.Rows[0];

            // Missing column, NULL and false all count as not an advance. Convert.ToBoolean
            // accepts the bit value from SQL.
            var esAnticipo = cabecero.Table.Columns.Contains("es_anticipo") &&
                cabecero["es_anticipo"] != DBNull.Value &&
                Convert.ToBoolean(cabecero["es_anticipo"]);

            if (esAnticipo)
            {
                // When the table is absent the count stays 0, and DecidirRamaFactura then picks
                // the synthetic concept.
                var tieneTablaDetalles = await TablaDetallesAnticipoExisteAsync(conexion, ct).ConfigureAwait(false);

                var renglonesCrudos = 0;
                var partidasAnticipo = new List<DataRow>();
                if (tieneTablaDetalles)
                {
                    renglonesCrudos = await ContarDetallesAnticipoAsync(conexion, folio, ct).ConfigureAwait(false);

                    // The projected line query runs only when raw rows exist, which saves a round
                    // trip for advances without lines.
                    if (renglonesCrudos > 0)
                    {
                        var tablaPartidas = await EjecutarSelect(
                            conexion, SqlDetallesAnticipoConPartidas, folio, ct).ConfigureAwait(false);
                        partidasAnticipo = tablaPartidas.Rows.Cast<DataRow>().ToList();
                    }
                }

                var rama = DecidirRamaFactura(esAnticipo, renglonesCrudos);

                // On this branch the raw count is positive, so the projected list is checked next
                // to tell "no rows" apart from "rows all lost to joins or filters".
                if (rama == RamaFactura.AnticipoConPartidas)
                {
                    // Hay renglones crudos pero la consulta no proyectó ninguno: se
                    // detiene en vez de emitir un anticipo genérico sin sus partidas.
                    if (partidasAnticipo.Count == 0)
                    {
                        throw new InvalidOperationException(
                            $"Factura {folio}: {renglonesCrudos} renglones en " +
                            "Detalles_Facturas_Anticipos, 0 proyectables (artículo inexistente en Articulos, " +
                            "unidad de medida ausente, o cantidad/precio en cero). No se emite: el CFDI " +
                            "saldría como anticipo genérico y perdería las partidas.");
                    }

                    // The complement is built from the advance lines and the advance goods query,
                    // so an export advance carries its own goods.
                    var cceAnticipo = await ConstruirCceSiAplicaAsync(
                        conexion, cabecero, partidasAnticipo, SqlCceMercanciasAnticipo, folio, ct).ConfigureAwait(false);
                    // No advance UUIDs are passed, since this invoice is itself the advance and
                    // applies none.
                    var facturaConPartidas = MapeoFactura.DesdeRows(cabecero, partidasAnticipo, cceAnticipo, null);

                    // Runs only after mapping because it needs the mapped Total. A mismatch only
                    // logs and never stops the emission.
                    await CotejarImporteAnticipoAsync(conexion, folio, facturaConPartidas.Total, ct)
                        .ConfigureAwait(false);
                    return facturaConPartidas;
                }

                // AnticipoSintetico: un solo concepto con el importe de Anticipos_clientes.
                var tablaAnticipo = await EjecutarSelect(conexion, SqlAnticipo, folio, ct).ConfigureAwait(false);
                // The header said es_anticipo = 1 but there is no amount to invoice, so it throws
                // instead of emitting a zero concept.
                if (tablaAnticipo.Rows.Count == 0)
                {
                    throw new InvalidOperationException(
                        $"Factura {folio} marcada es_anticipo=1 sin fila en Anticipos_clientes.");
                }

                var filaAnticipo = tablaAnticipo.Rows[0];
                // importe is read without a DBNull check; the other three values fall back to zero
                // when NULL.
                var importe = Convert.ToDecimal(filaAnticipo["importe"]);
                var iva = filaAnticipo["iva"] == DBNull.Value
                    ? decimal.Zero
                    : Convert.ToDecimal(filaAnticipo["iva"]);
                var importeMe = filaAnticipo["importe_me"] == DBNull.Value
                    ? decimal.Zero
                    : Convert.ToDecimal(filaAnticipo["importe_me"]);
                var ivaMe = filaAnticipo["iva_me"] == DBNull.Value
                    ? decimal.Zero
                    : Convert.ToDecimal(filaAnticipo["iva_me"]);

                // The trimmed issuer RFC selects the advance settings for that issuer, and an
                // empty string is passed when the value is null.
                var rfcSintetico = cabecero["rfc_emisor"].ToString()?.Trim() ?? "";
                // Builds the rows of the single synthetic concept from the amounts and their
                // foreign-currency counterparts.
                var detallesSinteticos = MapeoAnticipo.ConstruirDetalles(
                    importe, iva, importeMe, ivaMe, _opcionesAnticipo.Para(rfcSintetico));

                // The with expression returns a copy of the mapped invoice with EsAnticipo set. No
                // complement or advance UUIDs are attached on this branch.
                return MapeoFactura.DesdeRows(cabecero, detallesSinteticos, null, null) with { EsAnticipo = true };
            }

            bool tieneExento;
            bool tieneTablaDetallesAnticipo;
            string sqlDetalles;

            // Both probes hit the static caches after the first call for this server and database,
            // so usually only the detail query reaches the database.
            tieneExento = await ColumnaExentoExisteAsync(conexion, ct).ConfigureAwait(false);
            tieneTablaDetallesAnticipo = await TablaDetallesAnticipoExisteAsync(conexion, ct).ConfigureAwait(false);
            sqlDetalles = ConstruirSqlDetalles(tieneExento, tieneTablaDetallesAnticipo);

            var tablaDetalles = await EjecutarSelect(conexion, sqlDetalles, folio, ct)
                .ConfigureAwait(false);
            // An invoice whose lines all fail the cantidad or price filters yields an empty list
            // here, and what happens to it is left to MapeoFactura.
            var detalles = tablaDetalles.Rows.Cast<DataRow>().ToList();

            // Anticipos: solo si alguna partida aplica anticipo (campos opcionales en BD).
            IReadOnlyList<string>? uuidsAnticipo = null;
            // The UUID query runs only when at least one line has a positive anticipos_aplicados
            // in either currency.
            if (detalles.Any(TieneAnticipoAplicado))
            {
                uuidsAnticipo = await ObtenerUuidsAnticipoAsync(conexion, folio, ct)
                    .ConfigureAwait(false);
            }

            // Complemento SAT de Comercio Exterior — SOLO si la factura es de exportación.
            var cceDto = await ConstruirCceSiAplicaAsync(
                conexion, cabecero, detalles, SqlCceMercancias, folio, ct).ConfigureAwait(false);

            // Regular branch: lines, optional complement and the related advance UUIDs go together
            // to the mapper.
            return MapeoFactura.DesdeRows(cabecero, detalles, cceDto, uuidsAnticipo);
        }
        finally
        {
            // Disposal is awaited without ConfigureAwait, unlike the other awaits in the method.
            await conexion.DisposeAsync();
        }
    }

    /// <summary>
    /// Decide si la factura es de Comercio Exterior y, en ese caso, construye el CCE.
    ///
    /// La fuente es la columna <c>cliente_complemento</c> del cabecero (el complemento
    /// del cliente): con el texto "Exportacion" o "Exportación" la factura es de
    /// exportación; con cualquier otro valor no lleva CCE.
    /// </summary>
    private async Task<ComercioExteriorDto?> ConstruirCceSiAplicaAsync(
        SqlConnection conexion,
        DataRow cabecero,
        IReadOnlyList<DataRow> detalles,
        string sqlMercancias,
        int folio,
        CancellationToken ct)
    {
        // Missing column gives null, and the header query already turns NULL into an empty string.
        // Either way the next check returns null.
        var complemento = cabecero.Table.Columns.Contains("cliente_complemento")
            ? cabecero["cliente_complemento"]?.ToString()?.Trim()
            : null;
        // Only these two spellings, ignoring case and after trimming, mark an export invoice; e.g.
        // "exportación " qualifies and "Exportaciones" does not.
        if (!string.Equals(complemento, "Exportacion", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(complemento, "Exportación", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A first mapping without complement, used only for its issuer RFC, exchange rate and
        // concepts.
        var facturaBase = MapeoFactura.DesdeRows(cabecero, detalles, null, null);

        var cceCab = await EjecutarSelect(conexion, SqlCceCabecero, folio, ct).ConfigureAwait(false);
        var cceMer = await EjecutarSelect(conexion, sqlMercancias, folio, ct).ConfigureAwait(false);
        var consCce = _opcionesCce.Para(facturaBase.Emisor.Rfc);
        // A missing exchange rate is treated as 1, as for an invoice in the local currency.
        var tcCce = facturaBase.TipoCambio ?? 1m;

        // Only the first complement header row is read. The goods rows go in the order of their
        // query, next to the concepts already mapped.
        return MapeoComercioExterior.Construir(cceCab.Rows[0], cceMer.Rows.Cast<DataRow>().ToList(), facturaBase.Conceptos, tcCce, consCce);
    }

    /// <summary>
    /// True when either the local or the foreign-currency advance applied on the line is positive;
    /// a negative value counts as none.
    /// </summary>
    private static bool TieneAnticipoAplicado(DataRow d) =>
        LeerDecimalSeguro(d, "anticipos_aplicados") > 0m ||
        LeerDecimalSeguro(d, "anticipos_aplicados_ME") > 0m;

    /// <summary>
    /// Returns 0 for a missing column, null or DBNull, so a database without these columns behaves
    /// as if no advance were applied.
    /// </summary>
    private static decimal LeerDecimalSeguro(DataRow d, string columna)
    {
        if (!d.Table.Columns.Contains(columna))
        {
            return 0m;
        }

        var v = d[columna];
        return v is null or DBNull ? 0m : Convert.ToDecimal(v);
    }

    /// <summary>
    /// Collects the UUIDs of the non-cancelled, stamped advance CFDIs applied to this invoice. SQL
    /// removes duplicates and sorts them, and here each value is trimmed and blanks are dropped.
    /// </summary>
    private async Task<IReadOnlyList<string>> ObtenerUuidsAnticipoAsync(
        SqlConnection conexion, int folio, CancellationToken ct)
    {
        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = SqlUuidsAnticipo;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@nFactura", SqlDbType.Int) { Value = folio });

        var lista = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            if (!reader.IsDBNull(0))
            {
                var u = reader.GetString(0).Trim();
                if (!string.IsNullOrEmpty(u))
                {
                    lista.Add(u);
                }
            }
        }

        return lista;
    }

    /// <summary>
    /// Resultado de los sondeos de esquema, cacheado por servidor+base: es metadata y
    /// no cambia en runtime.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> _columnaExentoCache = new();
    /// <summary>
    /// Static, so shared by every instance and connection to the same server and database. A false
    /// result is cached too, which means an object added later is not seen until the process
    /// restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> _tablaDetallesAnticipoCache = new();

    /// <summary>
    /// Probe for the exemption column. When it is absent the detail query uses a constant false and
    /// articles count as not exempt.
    /// </summary>
    private Task<bool> ColumnaExentoExisteAsync(SqlConnection conexion, CancellationToken ct) =>
        ExisteEnEsquemaAsync(
            conexion, SqlExisteColExento, _columnaExentoCache,
            objeto: "la columna Articulos.es_exento_IVA",
            consecuencia: "los artículos se tratarán como NO exentos de IVA (comportamiento previo a B36)",
            ct);

    /// <summary>
    /// Probe for the advance line table. Both the advance branch and step 3 of the description
    /// cascade depend on it.
    /// </summary>
    private Task<bool> TablaDetallesAnticipoExisteAsync(SqlConnection conexion, CancellationToken ct) =>
        ExisteEnEsquemaAsync(
            conexion, SqlExisteTablaDetallesAnticipo, _tablaDetallesAnticipoCache,
            objeto: "la tabla dbo.Detalles_Facturas_Anticipos",
            consecuencia: "las facturas marcadas es_anticipo=1 se emitirán con el concepto " +
                "sintético 84111506 y perderán sus partidas, y la Descripción de los " +
                "conceptos no consultará el nombre del renglón de anticipo",
            ct);

    /// <summary>
    /// Runs the probe once per server and database key and caches the result. A NULL or missing
    /// scalar counts as absent, which is what COL_LENGTH and OBJECT_ID return for an unknown
    /// object.
    /// </summary>
    private async Task<bool> ExisteEnEsquemaAsync(
        SqlConnection conexion, string sql, ConcurrentDictionary<string, bool> cache,
        string objeto, string consecuencia, CancellationToken ct)
    {
        // The key comes from the connection, so tenants on different databases keep separate
        // entries.
        var clave = conexion.DataSource + "/" + conexion.Database;
        if (cache.TryGetValue(clave, out var existe))
        {
            return existe;
        }

        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;

        var resultado = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        var resuelto = resultado is not null and not DBNull;

        // Aviso único por base: sin él, que el objeto no se vea se confunde con
        // "la factura no lo necesita" y degrada la emisión en silencio.
        var esNuevaEntrada = cache.TryAdd(clave, resuelto);
        // TryAdd succeeds only for the first caller, so when two threads probe at once only one of
        // them writes the warning.
        if (!resuelto && esNuevaEntrada)
        {
            _bitacora.LogWarning(
                "Sondeo de esquema: no se encontró {Objeto} en {Servidor}/{Base}. Puede ser " +
                "ausencia real del objeto, falta de permiso SELECT sobre él (la visibilidad de " +
                "metadatos de SQL Server exige tener algún permiso, así que un GRANT faltante " +
                "se ve idéntico a que no exista) o un esquema distinto de dbo. Mientras tanto, " +
                "{Consecuencia}. Verificar el GRANT y el esquema en la base del cliente.",
                objeto, conexion.DataSource, conexion.Database, consecuencia);
        }

        return resuelto;
    }

    /// <summary>
    /// Compara el importe de <c>Anticipos_clientes</c> con el total emitido por partidas
    /// y avisa si difieren en más de una unidad.
    /// </summary>
    private async Task CotejarImporteAnticipoAsync(
        SqlConnection conexion, int folio, decimal totalEmitido, CancellationToken ct)
    {
        // Reads the same row that the synthetic branch uses. A missing row or NULL importe skips
        // the comparison without a warning.
        var tabla = await EjecutarSelect(conexion, SqlAnticipo, folio, ct).ConfigureAwait(false);
        if (tabla.Rows.Count == 0)
        {
            return;
        }

        var importeAnticipo = tabla.Rows[0]["importe"];
        if (importeAnticipo is null or DBNull)
        {
            return;
        }

        var importe = Convert.ToDecimal(importeAnticipo);
        // The tolerance is one unit: an amount of 1000.00 against a Total of 1000.80 passes
        // quietly, while 1001.50 logs a warning.
        if (Math.Abs(importe - totalEmitido) <= 1m)
        {
            // Cuadra: el anticipo se factura completo.
            return;
        }

        _bitacora.LogWarning(
            "Factura {Folio}: el importe de Anticipos_clientes ({ImporteAnticipo}) no cuadra " +
            "con el Total emitido ({TotalEmitido}). El CFDI se emite con las partidas de " +
            "Detalles_Facturas_Anticipos. Revisar si se trata de un anticipo parcial " +
            "genuino, que se estaría facturando completo.",
            folio, importe, totalEmitido);
    }

    /// <summary>
    /// Returns 0 when the scalar is null or DBNull. COUNT(*) itself always returns a number.
    /// </summary>
    private async Task<int> ContarDetallesAnticipoAsync(
        SqlConnection conexion, int folio, CancellationToken ct)
    {
        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = SqlContarDetallesAnticipo;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@nFactura", SqlDbType.Int) { Value = folio });

        var resultado = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return resultado is null or DBNull ? 0 : Convert.ToInt32(resultado);
    }

    private async Task<DataTable> EjecutarSelect(
        SqlConnection conexion, string sql, int folio, CancellationToken ct)
    {
        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@nFactura", SqlDbType.Int) { Value = folio });

        var tabla = new DataTable();
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        tabla.Load(reader);
        return tabla;
    }

    /// <summary>
    /// Persiste el CFDI timbrado entregándolo al SP del ERP
    /// (<c>Guarda_Factura_Timbrada</c>). Falla si el SP reporta @lExito=false.
    /// </summary>
    public async Task GuardarTimbradoAsync(
        byte[] xmlTimbrado, int folio, string cadenaOriginal, CancellationToken ct = default)
    {
        // Null and empty XML are rejected before any connection is opened.
        ArgumentNullException.ThrowIfNull(xmlTimbrado);
        ArgumentNullException.ThrowIfNull(cadenaOriginal);
        if (xmlTimbrado.Length == 0)
        {
            throw new ArgumentException("XML timbrado vacío.", nameof(xmlTimbrado));
        }

        var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = conexion.CreateCommand();
            ConfigurarGuardado(cmd, xmlTimbrado, folio, cadenaOriginal, _opciones.TimeoutSegundos);

            // The procedure reports its result only through @lExito, so the output parameter is
            // read after execution.
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            // Se falla ruidoso si el SP reporta que no se guardó, en vez de dejarlo pasar como OK.
            var exito = cmd.Parameters["@lExito"].Value as bool? == true;
            // A null or non-bool value counts as failure, as does false.
            if (!exito)
            {
                throw new InvalidOperationException(
                    $"{SpGuardaTimbrada} reportó @lExito=false para folio {folio}.");
            }
        }
        finally
        {
            await conexion.DisposeAsync();
        }
    }

    /// <summary>
    /// Arma el comando de <c>Guarda_Factura_Timbrada</c> — solo el comando, sin abrir
    /// conexión, para poder probarlo sin SQL Server.
    /// </summary>
    internal static void ConfigurarGuardado(
        SqlCommand cmd, byte[] xmlTimbrado, int folio, string cadenaOriginal, int timeoutSegundos)
    {
        // UUID, fecha, certificado, sellos y QR se extraen del XML timbrado.
        var meta = ExtractorTimbreFiscal.Extraer(xmlTimbrado);

        // The stamp metadata is extracted before the command is touched, so parameters are set
        // only from a parsed XML. The command text is a batch built around the procedure name and
        // the folio parameter name, not a stored-procedure command type.
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = GuardaTimbradoErp.ConstruirBatch(SpGuardaTimbrada, "nFactura");
        cmd.CommandTimeout = timeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@nFactura", SqlDbType.Int) { Value = folio });
        cmd.Parameters.Add(new SqlParameter("@cUUID", SqlDbType.NVarChar) { Value = meta.Uuid });
        cmd.Parameters.Add(new SqlParameter("@cFecha", SqlDbType.NVarChar)
        {
            Value = meta.FechaTimbrado.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
        });
        cmd.Parameters.Add(new SqlParameter("@cCertificado", SqlDbType.NVarChar) { Value = meta.NoCertificadoSat });
        cmd.Parameters.Add(new SqlParameter("@cCadena", SqlDbType.NVarChar) { Value = cadenaOriginal });
        cmd.Parameters.Add(new SqlParameter("@cSello_SAT", SqlDbType.NVarChar) { Value = meta.SelloSat });
        cmd.Parameters.Add(new SqlParameter("@cSello_CFD", SqlDbType.NVarChar) { Value = meta.SelloCfd });
        cmd.Parameters.Add(new SqlParameter("@cQR", SqlDbType.NVarChar) { Value = meta.QrUrl });
        // The XML bytes are bound by GuardaTimbradoErp rather than by a parameter built here.
        GuardaTimbradoErp.AgregarXml(cmd, xmlTimbrado);
        // InputOutput and starting at false, so a procedure that never assigns it reads as failure
        // in GuardarTimbradoAsync.
        cmd.Parameters.Add(new SqlParameter("@lExito", SqlDbType.Bit)
        {
            Direction = ParameterDirection.InputOutput,
            Value = false,
        });
    }

    /// <summary>
    /// Verifica si el UUID ya existe en Facturas_CFDI.
    /// </summary>
    public async Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct = default)
    {
        // Only null is rejected; an empty string is still sent to the query. The parameter length
        // of 36 fits the hyphenated text form of a UUID.
        ArgumentNullException.ThrowIfNull(uuid);
        var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = conexion.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = SqlExisteUuid;
            cmd.CommandTimeout = _opciones.TimeoutSegundos;
            cmd.Parameters.Add(new SqlParameter("@cUuid", SqlDbType.NVarChar, 36) { Value = uuid });

            var resultado = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            return resultado is not null and not DBNull;
        }
        finally
        {
            await conexion.DisposeAsync();
        }
    }

    /// <summary>
    /// UUID registrado en la tabla fiscal (<c>Facturas_CFDI.fiscal</c>) para el folio.
    /// </summary>
    private const string SqlUuidPorFolio = @"SELECT TOP 1 fc.fiscal
FROM Facturas_CFDI fc
WHERE fc.factura = @nFactura;";

    /// <summary>
    /// Returns null when there is no Facturas_CFDI row, when fiscal is NULL, or when it is blank
    /// after trimming. Otherwise it returns the trimmed value of the first row found.
    /// </summary>
    public async Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct = default)
    {
        var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = conexion.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = SqlUuidPorFolio;
            cmd.CommandTimeout = _opciones.TimeoutSegundos;
            cmd.Parameters.Add(new SqlParameter("@nFactura", SqlDbType.Int) { Value = folio });

            var resultado = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (resultado is null or DBNull)
            {
                return null;
            }

            var uuid = resultado.ToString()?.Trim();
            return string.IsNullOrEmpty(uuid) ? null : uuid;
        }
        finally
        {
            await conexion.DisposeAsync();
        }
    }

    /// <summary>
    /// XML timbrado de un folio, en bytes.
    /// </summary>
    private const string SqlXmlPorFolio = @"SELECT TOP 1 CONVERT(VARBINARY(MAX), CAST(fc.xml_cfdi AS VARCHAR(MAX)))
FROM Facturas_CFDI fc
WHERE fc.factura = @nFactura;";

    /// <summary>
    /// Reads the stored XML as bytes and passes them to ExtractorDatosCancelacion. It returns null
    /// when there is no row, the column is NULL or the byte array is empty.
    /// </summary>
    public async Task<DatosCfdiCancelable?> ObtenerDatosCancelacionPorFolioAsync(int folio, CancellationToken ct = default)
    {
        var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = conexion.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = SqlXmlPorFolio;
            cmd.CommandTimeout = _opciones.TimeoutSegundos;
            cmd.Parameters.Add(new SqlParameter("@nFactura", SqlDbType.Int) { Value = folio });

            var resultado = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (resultado is null or DBNull)
            {
                return null;
            }

            // The SQL converts the column to VARBINARY, so the scalar arrives as byte[] and the
            // cast matches that type.
            var xmlBytes = (byte[])resultado;
            if (xmlBytes.Length == 0)
            {
                return null;
            }

            return ExtractorDatosCancelacion.Extraer(xmlBytes);
        }
        finally
        {
            await conexion.DisposeAsync();
        }
    }

    /// <summary>
    /// UUID → folio → FacturaDto. Devuelve null si el UUID no está en Facturas_CFDI
    /// o si el folio no corresponde a una factura.
    /// </summary>
    private const string SqlFolioPorUuid = @"SELECT TOP 1 fc.factura
FROM Facturas_CFDI fc
WHERE fc.fiscal = @cUuid;";

    /// <summary>
    /// A null, empty or whitespace UUID returns null without touching the database.
    /// </summary>
    public async Task<FacturaDto?> BuscarPorUuidAsync(string uuid, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(uuid))
        {
            return null;
        }

        // This connection serves only the folio lookup. ObtenerAsync then opens its own, so two
        // connections are open at once until this method's finally runs.
        var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        try
        {
            int folio;
            await using (var cmd = conexion.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = SqlFolioPorUuid;
                cmd.CommandTimeout = _opciones.TimeoutSegundos;
                cmd.Parameters.Add(new SqlParameter("@cUuid", SqlDbType.NVarChar, 36) { Value = uuid });

                var escalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                if (escalar is null or DBNull)
                {
                    return null;
                }
                // The folio is stored as a number in Facturas_CFDI.factura and is converted to int
                // for the int parameter used by ObtenerAsync.
                folio = Convert.ToInt32(escalar);
            }

            // Null is returned here too when the folio has no header row, e.g. a remission or a
            // deleted invoice.
            return await ObtenerAsync(folio, ct).ConfigureAwait(false);
        }
        finally
        {
            await conexion.DisposeAsync();
        }
    }
}
