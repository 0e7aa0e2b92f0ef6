/*
 * Reads a payment document from a tenant SQL Server database and writes its stamped XML back.
 * ObtenerAsync runs two queries on one connection: first the header, then one row per invoice the
 * payment settles. It passes both to MapeoPago.DesdeRows to build a PagoDto, and it skips the
 * second query when the header is missing. GuardarTimbradoAsync builds a batch through
 * GuardaTimbradoErp around the SpGuardaTimbrado procedure and raises an error when the batch
 * reports failure. Each public method opens and disposes its own connection through
 * IConexionTenant, and every command uses the timeout from OpcionesBaseDatos.
 */
using System.Data;
using System.Globalization;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Implements IRepositorioPago with plain parameterized SQL text; no transactions are opened here,
/// so each command commits or fails on its own.
/// </summary>
public sealed class SqlRepositorioPago : IRepositorioPago
{
    /// <summary>
    /// Used both to build the save batch and in the failure message, so both always name the same
    /// procedure.
    /// </summary>
    private const string SpGuardaTimbrado = "Guarda_Documento_Timbrado";

    /// <summary>
    /// Source of an already-opened SqlConnection per call; each method disposes what it gets.
    /// </summary>
    private readonly IConexionTenant _conexion;
    /// <summary>
    /// Captured once in the constructor; only TimeoutSegundos is read from it.
    /// </summary>
    private readonly OpcionesBaseDatos _opciones;

    private static readonly string SqlCabecero = @"SELECT
    documento                 = dc.documento,
    serie                     = NULLIF(LTRIM(RTRIM(ISNULL(dc.fiscal,''))),''),
    folio                     = CAST(dc.documento AS VARCHAR(20)),
    fecha_documento           = ISNULL(dc.fecha_CFDI, dc.fecha_documento),
    RFC_emisor                = REPLACE(n.RFC, ' ', ''),
    nombre_emisor             = UPPER(n.nombre_comercial),
    regimen_fiscal_emisor     = ISNULL(n.regimen_SAT, '601'),
    lugar_expedicion          = de.codigo_postal,
    RFC_receptor              = REPLACE(c.rfc, ' ', ''),
    nombre_receptor           = UPPER(c.nombre_cliente),
    domicilio_fiscal_receptor = dr.codigo_postal,
    regimen_fiscal_receptor   = c.regimen_SAT,
    tax_id_receptor           = c.tax_id,                                                -- cfdi:Receptor@NumRegIdTrib (extranjero genérico XEXX)
    pais_receptor_SAT         = pr.pais_SAT,                                             -- cfdi:Receptor@ResidenciaFiscal (extranjero genérico XEXX)
    fecha_pago                = ISNULL(
                                  " + SqlFechaDepositoDominante.Expresion("dc") + @",
                                  ISNULL(dc.fecha_CFDI, dc.fecha_documento)),
    forma_pago                = ISNULL(
                                  (SELECT TOP 1 CASE LTRIM(RTRIM(v.forma_pago))
                                      WHEN 'Cheque MXP'                THEN '02'
                                      WHEN 'Cheque USCY'               THEN '02'
                                      WHEN 'Cheque Local MXP'          THEN '02'
                                      WHEN 'Cheque Local USCY'         THEN '02'
                                      WHEN 'Cheque Foráneo MXP'        THEN '02'
                                      WHEN 'Cheque Foráneo USCY'       THEN '02'
                                      WHEN 'Transferencia Electrónica' THEN '03'
                                      WHEN 'Depósito'                  THEN '03'
                                      WHEN 'Depósito Foráneo'          THEN '03'
                                      WHEN 'Depósito Local'            THEN '03'
                                      WHEN 'Depósito Local MXP'        THEN '03'
                                      WHEN 'Pago CornerShop'           THEN '03'
                                      WHEN 'PayPal Mercado Libre'      THEN '03'
                                      WHEN 'Efectivo'                  THEN '01'
                                      WHEN 'Efectivo MXP'              THEN '01'
                                      WHEN 'Efectivo USCY'             THEN '01'
                                      WHEN 'Monedero Electrónico'      THEN '05'
                                      WHEN 'Tarjeta de Crédito'        THEN '04'
                                      WHEN 'Tarjeta de Débito'         THEN '28'
                                      WHEN 'Vale de Reembolso'         THEN '08'
                                      WHEN 'Dación en Pago'            THEN '12'
                                      ELSE '99'
                                      END
                                   FROM Valores v
                                   WHERE v.documento = dc.documento
                                     AND v.estado_actual <> 'Cancelado'
                                   ORDER BY v.importe DESC),
                                  CASE WHEN dc.usa_forma_SAT = 1
                                       THEN dc.forma_SAT
                                       ELSE '99' END),
    monedaP                   = CASE LTRIM(RTRIM(dc.moneda))
                                  WHEN 'MXP'  THEN 'MXN'
                                  WHEN 'USCY' THEN 'USD'
                                  ELSE LTRIM(RTRIM(dc.moneda))
                                  END,
    tipo_cambio               = CASE WHEN LTRIM(RTRIM(dc.moneda)) = 'MXP'
                                     THEN NULL ELSE dc.tipo_cambio END,
    numero_operacion          = NULLIF(LTRIM(RTRIM(p.numero_operacion)),''),
    RFC_banco_ordenante       = NULLIF(LTRIM(RTRIM(REPLACE(p.rfc_banco_ordenante,' ',''))),''),
    nombre_banco              = NULLIF(LTRIM(RTRIM(p.nombre_banco_emisor)),''),
    cuenta_ordenante          = NULLIF(LTRIM(RTRIM(p.cuenta_ordenante)),''),
    RFC_banco_beneficiario    = NULLIF(LTRIM(RTRIM(REPLACE(p.rfc_banco_beneficiario,' ',''))),''),
    cuenta_beneficiario       = NULLIF(LTRIM(RTRIM(p.cuenta_beneficiario)),''),
    tipo_cadena_pago          = NULLIF(LTRIM(RTRIM(p.tipo_cadena_pago)),''),
    certificado_pago          = NULLIF(LTRIM(RTRIM(p.certificado_pago)),''),
    cadena_pago               = NULLIF(LTRIM(RTRIM(p.cadena_pago)),''),
    sello_pago                = NULLIF(LTRIM(RTRIM(p.sello_pago)),''),
    fiscal                    = doc.fiscal,
    fecha_timbrado            = doc.fecha_certificacion,
    estado                    = dc.estado_actual
FROM        Documentos_Clientes dc
LEFT JOIN   Pagos_CFDI           p   ON p.documento   = dc.documento
LEFT JOIN   Sucursales           s   ON s.sucursal    = dc.sucursal
LEFT JOIN   Nombres_Comerciales  n   ON n.comercial   = s.comercial
LEFT JOIN   Clientes             c   ON c.cliente     = dc.cliente
LEFT JOIN   Domicilios           de  ON de.domicilio  = dbo.Folio_Domicilio_Sucursal(dc.sucursal)
LEFT JOIN   Domicilios           dr  ON dr.domicilio  = dbo.Domicilio_Cliente_Principal(dc.cliente)
LEFT JOIN   Ciudades             cdr ON cdr.ciudad    = dr.ciudad
LEFT JOIN   Estados              er  ON er.estado     = cdr.estado
LEFT JOIN   Paises               pr  ON pr.pais       = er.pais
LEFT JOIN   Documentos_CFDI      doc ON doc.documento = dc.documento
WHERE       dc.documento = @nDocumento;";

    /// <summary>
    /// Yields one row per non-cancelled payment movement of the document against an invoice,
    /// ordered by movimiento. The interpolated predicates are evaluated once, when the static
    /// string is built. num_parcialidad counts that invoice's payment movements up to and including
    /// this one, so an invoice's second payment gets 2. imp_saldo_insoluto is imp_saldo_ant minus
    /// imp_pagado: 1000 owed less 400 paid gives 600. Prior cargos and abonos stop one second
    /// before the movement's date, so movements stamped the same second are excluded. When
    /// tipo_cambio is 0, the ratio comes from the movement: 50 USD recorded as 1000 MXN gives 0.05.
    /// </summary>
    private static readonly string SqlDocumentosRelacionados =
        $@"SELECT
    uuid               = fc.fiscal,
    serie_dr           = NULLIF(LTRIM(RTRIM(sf.prefijo_folio_fiscal)),''),
    folio_dr           = CAST(dbo.Parte_numerica(f.fiscal) AS VARCHAR(20)),
    monedaDR           = CASE LTRIM(RTRIM(f.moneda))
                           WHEN 'MXP'  THEN 'MXN'
                           WHEN 'USCY' THEN 'USD'
                           ELSE LTRIM(RTRIM(f.moneda))
                           END,
    -- EquivalenciaDR (XSD Pagos20): unidades de MonedaDR que equivalen a UNA
    -- unidad de MonedaP, al tipo de cambio DEL DIA DEL PAGO (guia SAT de
    -- pagos, Apendice pp. 76-77: factura USD, pago en pesos ""con un tipo de
    -- cambio de 17.7331"" del dia del pago -> 1/17.7331). tipo_cambio en ERP =
    -- pesos MXN por 1 USD. Por eso:
    --   DR=USD / Pago=MXN -> USD por 1 MXN  = 1 / tipo_cambio_PAGO.
    --   DR=MXN / Pago=USD -> MXN por 1 USD  = tipo_cambio_PAGO.
    -- (B3: antes emitía el recíproco de ambos. 04 Nov 2026, MelvoDor Pago
    -- 42,139: el caso DR=USD tomaba el TC de cada FACTURA y el Monto del REP
    -- salia distinto del deposito; 27 de 28 REP MXP/USCY desde el cutover.)
    -- Si el pago no trae tipo_cambio, la equivalencia real es la razon que el
    -- ERP aplico al registrar el abono: MonedaDR del movimiento / MonedaP del movimiento.
    -- DECIMAL(19,10) = máx fractionDigits del XSD; el mismo valor lo consume
    -- MapeoPago para el Monto (ImpPagado / EquivalenciaDR), evitando drift.
    equivalenciaDR     = CASE
                           WHEN LTRIM(RTRIM(f.moneda)) = LTRIM(RTRIM(dc.moneda))
                               THEN CAST(1 AS DECIMAL(19,10))
                           WHEN LTRIM(RTRIM(f.moneda)) = 'USCY' AND LTRIM(RTRIM(dc.moneda)) = 'MXP'
                               THEN CASE WHEN dc.tipo_cambio = 0
                                         THEN CASE WHEN (m.importe    + m.impuesto    + m.impuesto_IEPS    - m.retencion) = 0
                                                   THEN NULL
                                                   ELSE CAST(m.importe_me + m.impuesto_me + m.impuesto_IEPS_ME - m.retencion_me AS DECIMAL(19,10))
                                                      / (m.importe    + m.impuesto    + m.impuesto_IEPS    - m.retencion) END
                                         ELSE CAST(1 AS DECIMAL(19,10)) / dc.tipo_cambio END
                           WHEN LTRIM(RTRIM(f.moneda)) = 'MXP'  AND LTRIM(RTRIM(dc.moneda)) = 'USCY'
                               THEN CASE WHEN dc.tipo_cambio = 0
                                         THEN CASE WHEN (m.importe_me + m.impuesto_me + m.impuesto_IEPS_ME - m.retencion_me) = 0
                                                   THEN NULL
                                                   ELSE CAST(m.importe    + m.impuesto    + m.impuesto_IEPS    - m.retencion AS DECIMAL(19,10))
                                                      / (m.importe_me + m.impuesto_me + m.impuesto_IEPS_ME - m.retencion_me) END
                                         ELSE CAST(dc.tipo_cambio AS DECIMAL(19,10)) END
                           ELSE NULL
                           END,
    num_parcialidad    = (SELECT COUNT(*)
                          FROM Movimientos_Clientes m2
                          JOIN Tipos_Movimientos_Clientes t2 ON m2.tipo_movimiento = t2.tipo_movimiento
                          WHERE m2.factura       = m.factura
                            AND {SqlTiposMovimientoPago.Predicado("m2", "t2")}
                            AND m2.movimiento   <= m.movimiento
                            AND m2.estado_actual <> 'Cancelado'),
    imp_saldo_ant      = ca.imp_saldo_ant,
    imp_pagado         = CASE LTRIM(RTRIM(f.moneda))
                           WHEN 'MXP' THEN m.importe    + m.impuesto    + m.impuesto_IEPS    - m.retencion
                           ELSE            m.importe_me + m.impuesto_me + m.impuesto_IEPS_ME - m.retencion_me
                           END,
    imp_saldo_insoluto = ca.imp_saldo_ant -
                         CASE LTRIM(RTRIM(f.moneda))
                           WHEN 'MXP' THEN m.importe    + m.impuesto    + m.impuesto_IEPS    - m.retencion
                           ELSE            m.importe_me + m.impuesto_me + m.impuesto_IEPS_ME - m.retencion_me
                           END,
    -- ObjetoImpDR: este heurístico (impuesto>0 ? '02':'01') es sólo un
    -- FALLBACK. La fuente AUTORITATIVA es el ObjetoImp de los conceptos del
    -- CFDI origen (xml_origen abajo): MapeoPago lo deriva ahí. El heurístico
    -- clasificaba MAL como '01' los conceptos con IVA Tasa 0% o Exento (SÍ
    -- objeto = '02') — bug Melrivo Pago 196476. C# sólo cae a este valor
    -- si la factura origen no trae XML parseable.
    objeto_imp_dr      = CASE
                           WHEN (CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN m.impuesto      ELSE m.impuesto_me      END) > 0
                             OR (CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN m.impuesto_IEPS ELSE m.impuesto_IEPS_ME END) > 0
                               THEN '02'
                           ELSE '01'
                           END,
    -- Campos RAW en MonedaDR para que MapeoPago construya TrasladosDR/RetencionesDR
    dr_importe         = CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN m.importe   ELSE m.importe_me   END,
    dr_retencion       = CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN m.retencion ELSE m.retencion_me END,
    -- Snapshot del CFDI origen. `Guarda_Factura_Timbrada` escribe el MISMO
    -- XML en Facturas_CFDI.xml_cfdi y en Facturas_Clientes.factura_XML, pero
    -- en SENTENCIAS DISTINTAS y sin transaccion envolvente: si el UPDATE a
    -- Facturas_Clientes aborta (su trigger TU_Facturas_Clientes dispara
    -- CONTABILIZA_SISTEMA), el INSERT previo a Facturas_CFDI ya quedo en firme
    -- y la factura se queda con factura_XML NULL + tiene_CFD=0 para siempre.
    -- Medido en Melrivo: 23 facturas asi entre 15-Jul y 03-Ago 2026 (~1% de
    -- las timbradas), y cada una mata todo REP que la referencie con FID-001.
    -- Facturas_CFDI es la tabla FISCAL (de ahi sale el uuid del DR), asi que
    -- es la fuente mas autoritativa de las dos; factura_XML es la copia.
    xml_origen         = COALESCE(
                             NULLIF(CAST(f.factura_XML AS NVARCHAR(MAX)), N''),
                             CAST(fc.xml_cfdi AS NVARCHAR(MAX)))
FROM        Movimientos_Clientes m
JOIN        Tipos_Movimientos_Clientes t  ON m.tipo_movimiento = t.tipo_movimiento
JOIN        Documentos_Clientes      dc   ON m.documento       = dc.documento
JOIN        Facturas_Clientes        f    ON m.factura         = f.factura
LEFT JOIN   Facturas_CFDI            fc   ON m.factura         = fc.factura
LEFT JOIN   Sucursales               sf   ON f.sucursal        = sf.sucursal
CROSS APPLY (
    -- Agregados de Detalles_Facturas_Clientes en ambas monedas. CROSS APPLY
    -- evita la prohibición de SQL Server ""outer reference + agregado con
    -- columnas inner"" al separar la pasada agregada de la elección por moneda.
    SELECT
        SUM(d.cantidad * d.precio_pactado)      AS subtotal_mxp,
        SUM(d.cantidad * d.precio_pactado_me)   AS subtotal_me,
        SUM(d.cantidad * d.importe_impuesto)    AS iva_det_mxp,
        SUM(d.cantidad * d.importe_impuesto_me) AS iva_det_me,
        SUM(d.cantidad * d.impuesto_IEPS)       AS ieps_det_mxp,
        SUM(d.cantidad * d.impuesto_IEPS_ME)    AS ieps_det_me
    FROM Detalles_Facturas_Clientes d
    WHERE d.factura = f.factura
) det
OUTER APPLY (
    -- Σ cargos previos (es_cargo=1) hasta fecha-1seg. Patrón espejo del SP
    -- Suma_Movimientos_Cliente con tipo='Estimado'. Sin suntuario.
    SELECT
        SUM(m3.importe    + m3.impuesto    - m3.retencion    + m3.impuesto_IEPS)    AS cargos_mxp,
        SUM(m3.importe_me + m3.impuesto_me - m3.retencion_me + m3.impuesto_IEPS_ME) AS cargos_me
    FROM Movimientos_Clientes m3
    JOIN Tipos_Movimientos_Clientes t3 ON m3.tipo_movimiento = t3.tipo_movimiento
    WHERE m3.factura       = m.factura
      AND t3.es_cargo      = 1
      AND m3.fecha        <= DATEADD(ss, -1, m.fecha)
      AND m3.estado_actual <> 'Cancelado'
) cg
OUTER APPLY (
    -- Σ abonos previos (es_cargo=0). Misma estructura que cg.
    SELECT
        SUM(m4.importe    + m4.impuesto    - m4.retencion    + m4.impuesto_IEPS)    AS abonos_mxp,
        SUM(m4.importe_me + m4.impuesto_me - m4.retencion_me + m4.impuesto_IEPS_ME) AS abonos_me
    FROM Movimientos_Clientes m4
    JOIN Tipos_Movimientos_Clientes t4 ON m4.tipo_movimiento = t4.tipo_movimiento
    WHERE m4.factura       = m.factura
      AND t4.es_cargo      = 0
      AND m4.fecha        <= DATEADD(ss, -1, m.fecha)
      AND m4.estado_actual <> 'Cancelado'
) ab
CROSS APPLY (
    -- ImpSaldoAnt en moneda de la factura. Replica Saldo_Factura_Cliente:
    -- Saldo_Original_Factura_2007 (sin doble anticipo, sin pagares) +
    -- Σ cargos previos − Σ abonos previos. Devuelve 0 si la factura está
    -- cancelada. Verificado en doc 41541 MELVODOR (paridad exacta con el
    -- SP histórico Saldo_Factura_Pago2020).
    SELECT CASE
        WHEN f.estado_actual = 'Cancelada' THEN CAST(0 AS DECIMAL(18,8))
        ELSE
            (CASE WHEN f.sin_detalles = 1 OR f.es_anticipo = 1
                  THEN CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN f.subtotal ELSE f.subtotal_me END
                  ELSE CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN det.subtotal_mxp ELSE det.subtotal_me END
             END)
          + CASE WHEN LTRIM(RTRIM(f.moneda))='MXP'
                 THEN f.cargos_paqueteria + f.cargos_otros
                 ELSE f.cargos_paqueteria_me + f.cargos_otros_me END
          + (CASE WHEN f.sin_detalles = 1 OR f.es_anticipo = 1
                  THEN CASE WHEN LTRIM(RTRIM(f.moneda))='MXP'
                            THEN f.iva + f.iva_cargos + f.iva_paqueteria
                            ELSE f.iva_me + f.iva_cargos_me + f.iva_paqueteria_me END
                  ELSE (CASE WHEN LTRIM(RTRIM(f.moneda))='MXP'
                             THEN f.iva_cargos + f.iva_paqueteria
                             ELSE f.iva_cargos_me + f.iva_paqueteria_me END)
                     + ISNULL(CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN det.iva_det_mxp ELSE det.iva_det_me END, 0)
             END)
          - CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN f.impuesto_retenido ELSE f.impuesto_retenido_me END
          - CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN f.ISR_retenido      ELSE f.ISR_retenido_ME      END
          + (CASE WHEN f.sin_detalles = 1 OR f.es_anticipo = 1
                  THEN CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN f.impuesto_IEPS ELSE f.impuesto_IEPS_ME END
                  ELSE ISNULL(CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN det.ieps_det_mxp ELSE det.ieps_det_me END, 0)
             END)
          + ISNULL(CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN cg.cargos_mxp ELSE cg.cargos_me END, 0)
          - ISNULL(CASE WHEN LTRIM(RTRIM(f.moneda))='MXP' THEN ab.abonos_mxp ELSE ab.abonos_me END, 0)
        END
        AS imp_saldo_ant
) ca
WHERE       m.documento       = @nDocumento
AND         {SqlTiposMovimientoPago.Predicado("m", "t")}
AND         {SqlFiltroRemision.Predicado("f")}
AND         m.estado_actual  <> 'Cancelado'
ORDER BY    m.movimiento;";

    /// <summary>
    /// TOP 1 1 returns a single 1 when any Documentos_CFDI row holds this UUID, and no row
    /// otherwise.
    /// </summary>
    private const string SqlExisteUuid =
        @"SELECT TOP 1 1 FROM Documentos_CFDI WHERE fiscal = @cUuid;";

    /// <summary>
    /// Reads the stored UUID for a document; TOP 1 keeps the result a single value even if several
    /// rows match.
    /// </summary>
    private const string SqlUuidPorFolio =
        @"SELECT TOP 1 fiscal FROM Documentos_CFDI WHERE documento = @nDocumento;";

    /// <summary>
    /// Both dependencies are required; the options value is read once here and not re-read per
    /// call.
    /// </summary>
    public SqlRepositorioPago(IConexionTenant conexion, IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);
        _conexion = conexion;
        _opciones = opciones.Value;
    }

    /// <summary>
    /// Returns null when the document has no header row. Otherwise both result sets are read on the
    /// same connection before any mapping happens, so the connection is released before MapeoPago
    /// runs.
    /// </summary>
    public async Task<PagoDto?> ObtenerAsync(int folio, CancellationToken ct = default)
    {
        // Disposed when the method exits, after both selects have finished.
        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);

        // The header must run first, because its emptiness decides whether the related-documents
        // query runs at all.
        var cabeceroTabla = await EjecutarSelect(conexion, SqlCabecero, folio, ct).ConfigureAwait(false);
        // A missing document is reported as null rather than as an exception, and the details
        // query is skipped.
        if (cabeceroTabla.Rows.Count == 0) return null;

        // May return zero rows, for example when every movement is cancelled or filtered out;
        // MapeoPago then receives an empty list.
        var detallesTabla = await EjecutarSelect(conexion, SqlDocumentosRelacionados, folio, ct).ConfigureAwait(false);
        // Materialized in the query's movimiento order, which is also the order num_parcialidad
        // counts in.
        var detalles = detallesTabla.Rows.Cast<DataRow>().ToList();

        // Only the first header row is used, even if the joins produce more than one.
        return MapeoPago.DesdeRows(cabeceroTabla.Rows[0], detalles);
    }

    /// <summary>
    /// Exposes the related-documents SQL text to code in the same assembly without making the field
    /// itself accessible.
    /// </summary>
    internal static string SqlDocumentosRelacionadosTexto => SqlDocumentosRelacionados;

    /// <summary>
    /// Only prepares the command and never executes it, so the caller chooses the connection and
    /// runs it. All stamp metadata comes from the XML itself rather than from the database.
    /// </summary>
    internal static void ConfigurarGuardado(SqlCommand cmd, byte[] xmlTimbrado,
        int folio, string cadenaOriginal, int timeoutSegundos)
    {
        // Extrae los metadatos SAT del Complemento TimbreFiscalDigital (ver
        // ExtractorTimbreFiscal).
        var tf = ExtractorTimbreFiscal.Extraer(xmlTimbrado);

        // Text rather than StoredProcedure, because the command is a batch produced by
        // GuardaTimbradoErp that wraps the procedure call.
        cmd.CommandType    = CommandType.Text;
        // The key parameter name is passed without '@' here, while the parameter added next
        // carries it.
        cmd.CommandText    = GuardaTimbradoErp.ConstruirBatch(SpGuardaTimbrado, "nDocumento");
        cmd.CommandTimeout = timeoutSegundos;
        // The folio is the Documentos_Clientes key that both select queries also filter on.
        cmd.Parameters.Add(new SqlParameter("@nDocumento", SqlDbType.Int)
        {
            Value = folio,
        });
        // Taken from the stamp, so the value saved is the one the stamping service assigned.
        cmd.Parameters.Add(new SqlParameter("@cUUID", SqlDbType.NVarChar)
            { Value = tf.Uuid });
        // Fecha del TimbreFiscalDigital con hora completa.
        cmd.Parameters.Add(new SqlParameter("@cFecha", SqlDbType.NVarChar)
            { Value = tf.FechaTimbrado.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) });
        // The SAT certificate number from the stamp, as opposed to the issuer's own certificate.
        cmd.Parameters.Add(new SqlParameter("@cCertificado", SqlDbType.NVarChar)
            { Value = tf.NoCertificadoSat });
        // Supplied by the caller; it is not derived from the XML here.
        cmd.Parameters.Add(new SqlParameter("@cCadena", SqlDbType.NVarChar)
            { Value = cadenaOriginal });
        cmd.Parameters.Add(new SqlParameter("@cSello_SAT", SqlDbType.NVarChar)
            { Value = tf.SelloSat });
        cmd.Parameters.Add(new SqlParameter("@cSello_CFD", SqlDbType.NVarChar)
            { Value = tf.SelloCfd });
        cmd.Parameters.Add(new SqlParameter("@cQR", SqlDbType.NVarChar)
            { Value = tf.QrUrl });
        // GuardaTimbradoErp attaches the XML bytes itself, so its parameter type and size are
        // decided there.
        GuardaTimbradoErp.AgregarXml(cmd, xmlTimbrado);
        // Starts as false, so if the batch never assigns it, the caller reads false and treats the
        // save as failed.
        cmd.Parameters.Add(new SqlParameter("@lExito", SqlDbType.Bit)
        {
            Direction = ParameterDirection.InputOutput,
            Value     = false,
        });
    }

    public async Task GuardarTimbradoAsync(
        byte[] xmlTimbrado,
        int folio,
        string cadenaOriginal,
        CancellationToken ct = default)
    {
        // Both are checked before any connection is opened, so bad input never reaches the
        // database.
        ArgumentNullException.ThrowIfNull(xmlTimbrado);
        ArgumentNullException.ThrowIfNull(cadenaOriginal);
        // An empty array is rejected on its own because it passes the null check but carries no
        // stamp to extract.
        if (xmlTimbrado.Length == 0)
            throw new ArgumentException("XML timbrado vacío.", nameof(xmlTimbrado));

        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd      = conexion.CreateCommand();
        // Shares its setup with ConfigurarGuardado, so this path and any other caller of that
        // method build the same command.
        ConfigurarGuardado(cmd, xmlTimbrado, folio, cadenaOriginal, _opciones.TimeoutSegundos);

        // The output parameter can only be read after execution completes.
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // Only an explicit false counts as failure; DBNull or any non-bool value lets the method
        // return normally.
        if (cmd.Parameters["@lExito"].Value is bool exito && !exito)
            throw new InvalidOperationException(
                $"{SpGuardaTimbrado} reportó @lExito=false para folio {folio} (Pago).");
    }

    // ---------------------------------------------------------------------
    // Detección de "ya timbrado" y unicidad del UUID en BD.
    // ---------------------------------------------------------------------

    public async Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct = default)
    {
        // A null UUID fails before a connection is opened; an empty string is still sent as a
        // query value.
        ArgumentNullException.ThrowIfNull(uuid);
        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd      = conexion.CreateCommand();
        cmd.CommandType    = CommandType.Text;
        cmd.CommandText    = SqlExisteUuid;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        // Size 36 matches the length of the hyphenated UUID text form.
        cmd.Parameters.Add(new SqlParameter("@cUuid", SqlDbType.NVarChar, 36) { Value = uuid });
        var o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // No matching row gives null from ExecuteScalarAsync, so both null and DBNull mean "not
        // found".
        return o is not null and not DBNull;
    }

    /// <summary>
    /// Returns the UUID recorded for a document, or null when there is no row, the column is NULL,
    /// or the stored text is blank.
    /// </summary>
    public async Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct = default)
    {
        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd      = conexion.CreateCommand();
        cmd.CommandType    = CommandType.Text;
        cmd.CommandText    = SqlUuidPorFolio;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@nDocumento", SqlDbType.Int) { Value = folio });
        var o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // Covers both "no row" (null) and a row whose fiscal column is NULL (DBNull).
        if (o is null or DBNull) return null;
        // Surrounding whitespace is removed, so a value stored with padding compares cleanly with
        // the stamp's UUID.
        var s = o.ToString()?.Trim();
        // All-whitespace values become null after trimming, matching the "not stamped" result.
        return string.IsNullOrEmpty(s) ? null : s;
    }

    private async Task<DataTable> EjecutarSelect(SqlConnection conexion, string sql, int folio, CancellationToken ct)
    {
        await using var cmd = conexion.CreateCommand();
        cmd.CommandType    = CommandType.Text;
        cmd.CommandText    = sql;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@nDocumento", SqlDbType.Int) { Value = folio });
        // The whole result is buffered, so callers can walk the rows after the reader is closed.
        var tabla          = new DataTable();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Load consumes the reader to the end; only the first result set returned by the command
        // is loaded.
        tabla.Load(r);
        return tabla;
    }
}
