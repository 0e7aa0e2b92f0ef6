-- Stand-in for the ERP's SQL Server tables (see the README): every table and column the code
-- names, with the types it reads (BIT -> boolean, DATETIME -> timestamp, VARCHAR(MAX)/TEXT ->
-- text, VARBINARY -> bytea). Amounts default to 0 as the ERP's columns do.
SET search_path = dbo, public;

CREATE TABLE Paises (pais int PRIMARY KEY, nombre_pais varchar(60), pais_SAT varchar(3));
CREATE TABLE Estados (estado int PRIMARY KEY, nombre_estado varchar(60), estado_sat varchar(3),
    pais int REFERENCES Paises);
CREATE TABLE Ciudades (ciudad int PRIMARY KEY, nombre_ciudad varchar(60), estado int REFERENCES Estados);
CREATE TABLE Municipios_SAT (estado_sat varchar(3), municipio_sat varchar(3),
    nombre_municipio varchar(100), PRIMARY KEY (estado_sat, municipio_sat));
CREATE TABLE Domicilios (
    domicilio int PRIMARY KEY, calle varchar(100), numero_exterior varchar(20),
    codigo_postal varchar(10), ciudad int REFERENCES Ciudades, municipio varchar(100),
    cliente int, principal boolean NOT NULL DEFAULT false);

CREATE TABLE Nombres_Comerciales (
    comercial int PRIMARY KEY, RFC varchar(13), nombre_comercial varchar(150), regimen_SAT char(3),
    serie_certificado_SAT varchar(20), usa_cfdi boolean NOT NULL DEFAULT false,
    en_produccion boolean NOT NULL DEFAULT false, archivo_CER bytea, archivo_KEY bytea,
    contrasena_KEY varchar(60), usuario_cfdi varchar(60), contrasena_cfdi varchar(60),
    directorio_CFD varchar(260));
CREATE TABLE Sucursales (
    sucursal int PRIMARY KEY, comercial int REFERENCES Nombres_Comerciales,
    prefijo_folio_fiscal varchar(10), nombre_sucursal varchar(60),
    usa_facturacion_electronica boolean NOT NULL DEFAULT false, domicilio int REFERENCES Domicilios);
CREATE TABLE Clientes (
    cliente int PRIMARY KEY, nombre_cliente varchar(150), rfc varchar(13), regimen_SAT char(3),
    tax_id varchar(40), uso_SAT varchar(4), complemento varchar(30));

CREATE TABLE Unidades_Medida (unidad_medida varchar(10) PRIMARY KEY, unidad_SAT varchar(3),
    nombre_unidad varchar(30));
CREATE TABLE Marcas_Articulos (marca int PRIMARY KEY, nombre_marca varchar(60));
CREATE TABLE Articulos (
    articulo varchar(30) PRIMARY KEY, producto_SAT varchar(8), nombre_articulo text,
    descripcion_ingles varchar(250), unidad_medida varchar(10) REFERENCES Unidades_Medida,
    marca int REFERENCES Marcas_Articulos, peso_kgs numeric(18,3) NOT NULL DEFAULT 0,
    es_exento_IVA boolean NOT NULL DEFAULT false, unidad_aduana varchar(2),
    fraccion_arancelaria varchar(10));

CREATE TABLE Facturas_Clientes (
    factura int PRIMARY KEY, sucursal int REFERENCES Sucursales, cliente int REFERENCES Clientes,
    fiscal varchar(12), fecha_factura timestamp(3), fecha_cfdi timestamp(3),
    fecha_cancelacion timestamp(3), metodo_SAT char(3), forma_SAT char(2), uso_SAT varchar(4),
    moneda varchar(4), tipo_cambio numeric(18,6) NOT NULL DEFAULT 1,
    dias_credito int NOT NULL DEFAULT 0, es_contado boolean NOT NULL DEFAULT false,
    es_remision boolean NOT NULL DEFAULT false, es_anticipo boolean,
    tiene_CFD boolean NOT NULL DEFAULT false, sin_detalles boolean NOT NULL DEFAULT false,
    cancelada boolean NOT NULL DEFAULT false, continuacion_de int, factura_anterior int,
    estado_actual varchar(20), cancelada_por varchar(20), orden_compra varchar(30),
    orden_compra_cliente varchar(30),
    subtotal numeric(18,2) NOT NULL DEFAULT 0, subtotal_me numeric(18,2) NOT NULL DEFAULT 0,
    iva numeric(18,2) NOT NULL DEFAULT 0, iva_me numeric(18,2) NOT NULL DEFAULT 0,
    iva_cargos numeric(18,2) NOT NULL DEFAULT 0, iva_cargos_me numeric(18,2) NOT NULL DEFAULT 0,
    iva_paqueteria numeric(18,2) NOT NULL DEFAULT 0, iva_paqueteria_me numeric(18,2) NOT NULL DEFAULT 0,
    cargos_paqueteria numeric(18,2) NOT NULL DEFAULT 0, cargos_paqueteria_me numeric(18,2) NOT NULL DEFAULT 0,
    cargos_otros numeric(18,2) NOT NULL DEFAULT 0, cargos_otros_me numeric(18,2) NOT NULL DEFAULT 0,
    impuesto_retenido numeric(18,2) NOT NULL DEFAULT 0, impuesto_retenido_me numeric(18,2) NOT NULL DEFAULT 0,
    ISR_retenido numeric(18,2) NOT NULL DEFAULT 0, ISR_retenido_ME numeric(18,2) NOT NULL DEFAULT 0,
    impuesto_IEPS numeric(18,2) NOT NULL DEFAULT 0, impuesto_IEPS_ME numeric(18,2) NOT NULL DEFAULT 0,
    total numeric(18,2) NOT NULL DEFAULT 0, total_me numeric(18,2) NOT NULL DEFAULT 0,
    tasa_retencion numeric(9,4) NOT NULL DEFAULT 0, tasa_retencion_isr numeric(9,4) NOT NULL DEFAULT 0,
    factura_XML text);

CREATE TABLE Detalles_Facturas_Clientes (
    factura int REFERENCES Facturas_Clientes, numero_linea int, articulo varchar(30) REFERENCES Articulos,
    nombre_articulo varchar(250), cantidad numeric(18,6) NOT NULL DEFAULT 0,
    precio_pactado numeric(18,6) NOT NULL DEFAULT 0, precio_pactado_ME numeric(18,6) NOT NULL DEFAULT 0,
    tasa_impuesto numeric(9,4) NOT NULL DEFAULT 0, tasa_IEPS numeric(9,4) NOT NULL DEFAULT 0,
    impuesto_IEPS numeric(18,6) NOT NULL DEFAULT 0, impuesto_IEPS_ME numeric(18,6) NOT NULL DEFAULT 0,
    importe_impuesto numeric(18,6) NOT NULL DEFAULT 0, importe_impuesto_me numeric(18,6) NOT NULL DEFAULT 0,
    anticipos_aplicados numeric(18,6) NOT NULL DEFAULT 0, anticipos_aplicados_ME numeric(18,6) NOT NULL DEFAULT 0,
    tasa_retencion_MO numeric(9,4) NOT NULL DEFAULT 0, clave_catastral varchar(150),
    PRIMARY KEY (factura, numero_linea));
CREATE TABLE Detalles_Facturas_Anticipos (LIKE Detalles_Facturas_Clientes INCLUDING DEFAULTS,
    es_exento boolean NOT NULL DEFAULT false, PRIMARY KEY (factura, numero_linea));
CREATE TABLE Facturas_CFDI (
    factura int PRIMARY KEY, fiscal varchar(36), fecha_certificacion timestamp(3),
    certificado_sat varchar(20), sello_sat text, sello_cfd text, cadena_sat text, QR text,
    xml_cfdi text, xml_original text, cancelada boolean NOT NULL DEFAULT false,
    fecha_cancelacion timestamp(3), fecha_solicitud_cancelacion timestamp(3),
    cadena_cancelacion text, error_cancelacion text, cancelada_por int, motivo_sat char(2),
    factura_relacionada int);

CREATE TABLE Pedidos_Clientes (pedido int PRIMARY KEY, idioma varchar(20));
CREATE TABLE Detalles_Pedidos_Clientes (pedido int, numero_linea int, nombre_articulo varchar(250),
    PRIMARY KEY (pedido, numero_linea));
CREATE TABLE Detalles_Pedidos_Facturados (pedido int, numero_linea int, factura int,
    numero_linea_factura int);
CREATE TABLE Anticipos_clientes (anticipo int PRIMARY KEY, factura int,
    importe numeric(18,2), IVA numeric(18,2), importe_me numeric(18,2), IVA_ME numeric(18,2));
CREATE TABLE Aplicaciones_Anticipos_Clientes (anticipo int, factura int);

CREATE TABLE Documentos_Clientes (
    documento int PRIMARY KEY, fiscal varchar(10), tipo varchar(30), sucursal int REFERENCES Sucursales,
    cliente int REFERENCES Clientes, fecha_documento timestamp(3), fecha_CFDI timestamp(3),
    fecha_cancelacion timestamp(3), moneda varchar(4), tipo_cambio numeric(18,6) NOT NULL DEFAULT 1,
    estado_actual varchar(20), usa_forma_SAT boolean NOT NULL DEFAULT false, forma_SAT char(2),
    cancelado_por varchar(20));
CREATE TABLE Documentos_CFDI (
    documento int PRIMARY KEY, fiscal varchar(36), fecha_certificacion timestamp(3),
    certificado_sat varchar(20), sello_sat text, sello_cfd text, cadena_sat text, QR text,
    xml_cfdi text, xml_original text, cancelado boolean NOT NULL DEFAULT false,
    fecha_cancelacion timestamp(3), fecha_solicitud_cancelacion timestamp(3),
    cadena_cancelacion text, error_cancelacion text, cancelada_por int);
CREATE TABLE Tipos_Movimientos_Clientes (
    tipo_movimiento char(7) PRIMARY KEY, nombre_tipo varchar(60),
    es_fiscal boolean NOT NULL DEFAULT false, es_cargo boolean NOT NULL DEFAULT false, forma_SAT char(2));
CREATE TABLE Movimientos_Clientes (
    movimiento int PRIMARY KEY, documento int, factura int, tipo_movimiento char(7),
    estado_actual varchar(20), fecha timestamp(3), moneda varchar(4),
    importe numeric(18,2) NOT NULL DEFAULT 0, importe_ME numeric(18,2) NOT NULL DEFAULT 0,
    impuesto numeric(18,2) NOT NULL DEFAULT 0, impuesto_ME numeric(18,2) NOT NULL DEFAULT 0,
    impuesto_IEPS numeric(18,2) NOT NULL DEFAULT 0, impuesto_IEPS_ME numeric(18,2) NOT NULL DEFAULT 0,
    retencion numeric(18,2) NOT NULL DEFAULT 0, retencion_ME numeric(18,2) NOT NULL DEFAULT 0);
CREATE TABLE Bancos (banco int PRIMARY KEY, nombre_banco varchar(60));
CREATE TABLE Valores (
    valor int PRIMARY KEY, documento int, forma_pago varchar(40), moneda varchar(4),
    importe numeric(18,2) NOT NULL DEFAULT 0, importe_ME numeric(18,2) NOT NULL DEFAULT 0,
    estado_actual varchar(20), fecha_deposito timestamp(3), banco int, numero_cheque varchar(30));
CREATE TABLE Pagos_CFDI (
    documento int PRIMARY KEY, numero_operacion varchar(100), rfc_banco_ordenante varchar(13),
    nombre_banco_emisor varchar(300), cuenta_ordenante varchar(50), rfc_banco_beneficiario varchar(13),
    cuenta_beneficiario varchar(50), tipo_cadena_pago varchar(2), certificado_pago text,
    cadena_pago text, sello_pago text);
CREATE TABLE Datos_generales (tm_pagos_clientes varchar(7), tm_pagos_compensacion varchar(7));

CREATE TABLE Traslados_Timbrados (
    traslado int PRIMARY KEY, sucursal int REFERENCES Sucursales, fecha timestamp(3),
    estado_actual varchar(20), fecha_cancelacion timestamp(3), cancelado_por varchar(20));
CREATE TABLE Detalles_Traslados (
    traslado int REFERENCES Traslados_Timbrados, numero_linea int,
    articulo varchar(30) REFERENCES Articulos, cantidad numeric(18,6) NOT NULL,
    PRIMARY KEY (traslado, numero_linea));
CREATE TABLE Traslados_CFDI (
    traslado int PRIMARY KEY, fiscal varchar(36), fecha_certificacion timestamp(3),
    certificado_sat varchar(20), sello_sat text, sello_cfd text, cadena_sat text, QR text,
    xml_cfdi text, xml_original text, cancelado boolean NOT NULL DEFAULT false,
    fecha_cancelacion timestamp(3), fecha_solicitud_cancelacion timestamp(3),
    cadena_cancelacion text, error_cancelacion text, cancelado_por int);
