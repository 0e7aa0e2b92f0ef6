-- Seed of the SQL Server stand-in (see the README for its folios): the issuing company with the
-- test CSD of scripts/csd.sh (psql variables :cer and :key, base64), its branch, two customers,
-- articles, three invoices, a payment receipt, a credit note and a traslado. Document dates are
-- a few hours before the load (the server's clock is Mexico City time), so they can be stamped
-- for 72 hours after scripts/db.sh start.
SET search_path = dbo, public;

INSERT INTO Paises VALUES (1, 'México', 'MEX'), (2, 'Estados Unidos', 'USA');
INSERT INTO Estados VALUES (13, 'Hidalgo', 'HID', 1), (22, 'Querétaro', 'QUE', 1), (101, 'Texas', 'TX', 2);
INSERT INTO Ciudades VALUES (1, 'Actopan', 13), (2, 'Querétaro', 22), (3, 'Dallas', 101);
INSERT INTO Municipios_SAT VALUES ('HID', '003', 'Actopan'), ('QUE', '014', 'Querétaro');
INSERT INTO Domicilios (domicilio, calle, numero_exterior, codigo_postal, ciudad, municipio, cliente, principal) VALUES
    (1, 'Avenida Juárez', '120', '42501', 1, 'Actopan', NULL, false),
    (2, 'Calle Industria', '45', '76343', 2, 'Querétaro', 1, true),
    (3, 'Main Street', '1500', '75201', 3, NULL, 2, true);

INSERT INTO Nombres_Comerciales (comercial, RFC, nombre_comercial, regimen_SAT, serie_certificado_SAT,
    usa_cfdi, en_produccion, archivo_CER, archivo_KEY, contrasena_KEY, usuario_cfdi, contrasena_cfdi,
    directorio_CFD)
VALUES (1, 'EKU9003173C9', 'ESCUELA KEMPER URGATE', '601', '30001000000500003416', true, false,
    decode(:'cer', 'base64'), decode(:'key', 'base64'), '12345678a', 'EKU9003173C9', 'PacPrueba2026',
    '.tmp/cfd');
INSERT INTO Sucursales VALUES (1, 1, 'A', 'Matriz Actopan', true, 1);
INSERT INTO Clientes VALUES
    (1, 'XENON INDUSTRIAL ARTICLES', 'XIA190128J61', '601', NULL, 'G03', NULL),
    (2, 'GLOBAL TRADING SUPPLY LLC', 'XEXX010101000', '616', '123456789', 'S01', 'Exportacion');

INSERT INTO Unidades_Medida VALUES ('PZA', 'H87', 'Pieza'), ('SERV', 'E48', 'Unidad de servicio');
INSERT INTO Marcas_Articulos VALUES (1, 'KEMPER');
INSERT INTO Articulos (articulo, producto_SAT, nombre_articulo, descripcion_ingles, unidad_medida, marca,
    peso_kgs, unidad_aduana, fraccion_arancelaria) VALUES
    -- Exported by piece: the ERP multiplies quantity by peso_kgs for CantidadAduana, so a
    -- piece-measured article carries 1 there.
    ('LAP-01', '43211503', 'COMPUTADORA PORTATIL 14 PULGADAS', 'LAPTOP COMPUTER 14 INCH', 'PZA', 1, 1, '06', '8471300100'),
    ('PAP-01', '01010101', 'PAQUETE DE PAPELERIA SURTIDA', 'ASSORTED STATIONERY PACK', 'PZA', 1, 0.5, NULL, NULL),
    ('SRV-01', '84111506', 'SERVICIO DE FACTURACION MENSUAL', 'MONTHLY BILLING SERVICE', 'SERV', NULL, 0, NULL, NULL);

CREATE TEMP TABLE ahora AS SELECT date_trunc('second', localtimestamp)::timestamp(3) AS t;

-- 1001: plain, MXN, PUE, IVA 16 %.   1002: MXN, PPD, IVA 16 % with IVA (2/3) and ISR (10 %)
-- retentions, paid by 2001.   1003: USD, export to the foreign customer (Comercio Exterior).
INSERT INTO Facturas_Clientes (factura, sucursal, cliente, fiscal, fecha_factura, metodo_SAT, forma_SAT,
    uso_SAT, moneda, tipo_cambio, dias_credito, es_contado, estado_actual, subtotal, subtotal_me, iva,
    impuesto_retenido, ISR_retenido, total, total_me, tasa_retencion, tasa_retencion_isr)
SELECT v.* FROM ahora, LATERAL (VALUES
    (1001, 1, 1, 'A1001', t - interval '3 hours', 'PUE', '03', 'G03', 'MXP', 1, 0, true, 'Vigente',
     25750.00, 0, 4120.00, 0, 0, 29870.00, 0, 0, 0),
    (1002, 1, 1, 'A1002', t - interval '3 hours', 'PPD', '99', 'G03', 'MXP', 1, 30, false, 'Vigente',
     10000.00, 0, 1600.00, 1066.67, 1000.00, 9533.33, 0, 10.6667, 10),
    (1003, 1, 2, 'A1003', t - interval '3 hours', 'PUE', '03', 'S01', 'USCY', 17.25, 0, true, 'Vigente',
     33637.50, 1950.00, 0, 0, 0, 33637.50, 1950.00, 0, 0)) v;
INSERT INTO Detalles_Facturas_Clientes (factura, numero_linea, articulo, nombre_articulo, cantidad,
    precio_pactado, precio_pactado_ME, tasa_impuesto, importe_impuesto) VALUES
    (1001, 1, 'LAP-01', 'COMPUTADORA PORTATIL 14 PULGADAS', 2, 12500.00, 0, 16, 2000.00),
    (1001, 2, 'PAP-01', 'PAQUETE DE PAPELERIA SURTIDA', 5, 150.00, 0, 16, 24.00),
    (1002, 1, 'SRV-01', 'SERVICIO DE FACTURACION MENSUAL', 1, 10000.00, 0, 16, 1600.00),
    (1003, 1, 'LAP-01', 'COMPUTADORA PORTATIL 14 PULGADAS', 3, 11212.50, 650.00, 0, 0);

INSERT INTO Datos_generales VALUES ('1', NULL);
INSERT INTO Tipos_Movimientos_Clientes VALUES
    ('      1', 'Pago', false, false, NULL),
    ('     DV', 'Devolución de mercancía', true, false, '03');
INSERT INTO Bancos VALUES (1, 'BANCO NACIONAL DE MEXICO');

-- 2001: payment receipt settling invoice 1002 in full by transfer.
-- 3001: credit note for 2 stationery packs returned from invoice 1001.
INSERT INTO Documentos_Clientes (documento, fiscal, tipo, sucursal, cliente, fecha_documento, moneda,
    tipo_cambio, estado_actual)
SELECT v.* FROM ahora, LATERAL (VALUES
    (2001, 'P', 'Recibo de Pago', 1, 1, t - interval '1 hour', 'MXP', 1, 'Vigente'),
    (3001, 'NC', 'Nota de Crédito', 1, 1, t - interval '1 hour', 'MXP', 1, 'Vigente')) v;
INSERT INTO Movimientos_Clientes (movimiento, documento, factura, tipo_movimiento, estado_actual, fecha,
    moneda, importe, impuesto, retencion)
SELECT v.* FROM ahora, LATERAL (VALUES
    (1, 2001, 1002, '      1', 'Vigente', t - interval '2 hours', 'MXP', 10000.00, 1600.00, 2066.67),
    (2, 3001, 1001, '     DV', 'Vigente', t - interval '1 hour', 'MXP', 300.00, 48.00, 0)) v;
INSERT INTO Valores (valor, documento, forma_pago, moneda, importe, estado_actual, fecha_deposito, banco)
SELECT 1, 2001, 'Transferencia Electrónica', 'MXP', 9533.33, 'Vigente', t - interval '2 hours', 1 FROM ahora;

-- 4001: traslado of goods to another branch.
INSERT INTO Traslados_Timbrados (traslado, sucursal, fecha, estado_actual)
SELECT 4001, 1, t - interval '1 hour', 'Vigente' FROM ahora;
INSERT INTO Detalles_Traslados VALUES (4001, 1, 'LAP-01', 2), (4001, 2, 'PAP-01', 10);
