-- Stand-in for the ERP's own functions and procedures (see the README), in their plainest
-- working form. Procedures are functions here: the SqlClient stand-in calls them with named
-- arguments and reads their OUT columns back into the output parameters.
SET search_path = dbo, public;

-- The number inside a fiscal folio ('A1001' -> '1001').
CREATE FUNCTION Folio_Numerico_Fiscal(fiscal text) RETURNS varchar LANGUAGE sql IMMUTABLE AS $$
    SELECT NULLIF(ltrim(regexp_replace(fiscal, '[^0-9]', '', 'g'), '0'), '') $$;
CREATE FUNCTION Parte_numerica(fiscal text) RETURNS int LANGUAGE sql IMMUTABLE AS $$
    SELECT NULLIF(regexp_replace(fiscal, '[^0-9]', '', 'g'), '')::int $$;
CREATE FUNCTION Nombre_Moneda_SAT(moneda text) RETURNS varchar LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE trim(moneda) WHEN 'MXP' THEN 'MXN' WHEN 'USCY' THEN 'USD' ELSE trim(moneda) END $$;
CREATE FUNCTION Folio_Domicilio_Sucursal(sucursal int) RETURNS int LANGUAGE sql STABLE AS $$
    SELECT s.domicilio FROM Sucursales s WHERE s.sucursal = $1 $$;
CREATE FUNCTION Domicilio_Cliente_Principal(cliente int) RETURNS int LANGUAGE sql STABLE AS $$
    SELECT min(d.domicilio) FROM Domicilios d WHERE d.cliente = $1 AND d.principal $$;
CREATE FUNCTION Clave_Articulo_SAT(articulo text, sucursal int) RETURNS varchar LANGUAGE sql STABLE AS $$
    SELECT COALESCE((SELECT NULLIF(a.producto_SAT, '') FROM Articulos a WHERE a.articulo = $1), '01010101') $$;
CREATE FUNCTION Nombre_Articulo(articulo text) RETURNS text LANGUAGE sql STABLE AS $$
    SELECT rtrim(a.nombre_articulo) FROM Articulos a WHERE a.articulo = $1 $$;
CREATE FUNCTION Unidad_Aduana(articulo text) RETURNS varchar LANGUAGE sql STABLE AS $$
    SELECT a.unidad_aduana FROM Articulos a WHERE a.articulo = $1 $$;
CREATE FUNCTION Fraccion_Arancelaria(articulo text) RETURNS varchar LANGUAGE sql STABLE AS $$
    SELECT a.fraccion_arancelaria FROM Articulos a WHERE a.articulo = $1 $$;

-- Guarda_*_Timbrado: the fiscal row (inserted, or replaced on a second stamp of the folio) and,
-- for an invoice, its copy of the XML. lExito is false when the folio does not exist.
CREATE FUNCTION Guarda_Factura_Timbrada(nFactura int, cUUID text, cFecha text, cCertificado text,
    cCadena text, cSello_SAT text, cSello_CFD text, cQR text, cXML text, OUT lExito boolean)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE Facturas_Clientes SET factura_XML = cXML, tiene_CFD = true WHERE factura = nFactura;
    lExito := FOUND;
    IF lExito THEN
        INSERT INTO Facturas_CFDI (factura, fiscal, fecha_certificacion, certificado_sat, cadena_sat,
                                   sello_sat, sello_cfd, QR, xml_cfdi)
        VALUES (nFactura, cUUID, cFecha::timestamp, cCertificado, cCadena, cSello_SAT, cSello_CFD, cQR, cXML)
        ON CONFLICT (factura) DO UPDATE SET fiscal = EXCLUDED.fiscal,
            fecha_certificacion = EXCLUDED.fecha_certificacion, certificado_sat = EXCLUDED.certificado_sat,
            cadena_sat = EXCLUDED.cadena_sat, sello_sat = EXCLUDED.sello_sat,
            sello_cfd = EXCLUDED.sello_cfd, QR = EXCLUDED.QR, xml_cfdi = EXCLUDED.xml_cfdi;
    END IF;
END $$;

CREATE FUNCTION Guarda_Documento_Timbrado(nDocumento int, cUUID text, cFecha text, cCertificado text,
    cCadena text, cSello_SAT text, cSello_CFD text, cQR text, cXML text, OUT lExito boolean)
LANGUAGE plpgsql AS $$
BEGIN
    lExito := EXISTS (SELECT 1 FROM Documentos_Clientes d WHERE d.documento = nDocumento);
    IF lExito THEN
        INSERT INTO Documentos_CFDI (documento, fiscal, fecha_certificacion, certificado_sat, cadena_sat,
                                     sello_sat, sello_cfd, QR, xml_cfdi)
        VALUES (nDocumento, cUUID, cFecha::timestamp, cCertificado, cCadena, cSello_SAT, cSello_CFD, cQR, cXML)
        ON CONFLICT (documento) DO UPDATE SET fiscal = EXCLUDED.fiscal,
            fecha_certificacion = EXCLUDED.fecha_certificacion, certificado_sat = EXCLUDED.certificado_sat,
            cadena_sat = EXCLUDED.cadena_sat, sello_sat = EXCLUDED.sello_sat,
            sello_cfd = EXCLUDED.sello_cfd, QR = EXCLUDED.QR, xml_cfdi = EXCLUDED.xml_cfdi;
    END IF;
END $$;

CREATE FUNCTION Guarda_Traslado_Timbrado(nTraslado int, cUUID text, cFecha text, cCertificado text,
    cCadena text, cSello_SAT text, cSello_CFD text, cQR text, cXML text, OUT lExito boolean)
LANGUAGE plpgsql AS $$
BEGIN
    lExito := EXISTS (SELECT 1 FROM Traslados_Timbrados t WHERE t.traslado = nTraslado);
    IF lExito THEN
        INSERT INTO Traslados_CFDI (traslado, fiscal, fecha_certificacion, certificado_sat, cadena_sat,
                                    sello_sat, sello_cfd, QR, xml_cfdi)
        VALUES (nTraslado, cUUID, cFecha::timestamp, cCertificado, cCadena, cSello_SAT, cSello_CFD, cQR, cXML)
        ON CONFLICT (traslado) DO UPDATE SET fiscal = EXCLUDED.fiscal,
            fecha_certificacion = EXCLUDED.fecha_certificacion, certificado_sat = EXCLUDED.certificado_sat,
            cadena_sat = EXCLUDED.cadena_sat, sello_sat = EXCLUDED.sello_sat,
            sello_cfd = EXCLUDED.sello_cfd, QR = EXCLUDED.QR, xml_cfdi = EXCLUDED.xml_cfdi;
    END IF;
END $$;

-- Marks the fiscal row and the ERP document cancelled and keeps the acuse.
CREATE FUNCTION Guarda_Cancelacion_CFDI_2017(nFolio int, nUsuario int, cTipo text, cACK text)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    CASE cTipo
    WHEN 'Factura' THEN
        UPDATE Facturas_CFDI SET cancelada = true, fecha_cancelacion = localtimestamp(3),
               cadena_cancelacion = cACK, cancelada_por = nUsuario WHERE factura = nFolio;
        UPDATE Facturas_Clientes SET cancelada = true, estado_actual = 'Cancelada',
               fecha_cancelacion = COALESCE(fecha_cancelacion, localtimestamp(3)),
               cancelada_por = nUsuario::text WHERE factura = nFolio;
    WHEN 'Pago', 'Documento' THEN
        UPDATE Documentos_CFDI SET cancelado = true, fecha_cancelacion = localtimestamp(3),
               cadena_cancelacion = cACK, cancelada_por = nUsuario WHERE documento = nFolio;
        UPDATE Documentos_Clientes SET estado_actual = 'Cancelado',
               fecha_cancelacion = COALESCE(fecha_cancelacion, localtimestamp(3)),
               cancelado_por = nUsuario::text WHERE documento = nFolio;
    WHEN 'Traslado' THEN
        UPDATE Traslados_CFDI SET cancelado = true, fecha_cancelacion = localtimestamp(3),
               cadena_cancelacion = cACK, cancelado_por = nUsuario WHERE traslado = nFolio;
        UPDATE Traslados_Timbrados SET estado_actual = 'Cancelado',
               fecha_cancelacion = COALESCE(fecha_cancelacion, localtimestamp(3)),
               cancelado_por = nUsuario::text WHERE traslado = nFolio;
    ELSE
        RAISE EXCEPTION 'Guarda_Cancelacion_CFDI_2017: tipo % desconocido', cTipo;
    END CASE;
END $$;

-- The traslado as flat rows (one per line, header repeated) for MapeoTraslado: goods moved
-- between the company's own branches, so the receiver is the issuer; SAT's type T carries
-- Moneda XXX, zero amounts and ObjetoImp 01.
CREATE FUNCTION Trae_Traslado_Timbrar(nTraslado int)
RETURNS TABLE (traslado int, serie varchar, folio varchar, fecha_factura timestamp, moneda varchar,
    subtotal numeric, total numeric, lugar_expedicion varchar, exportacion varchar,
    RFC_emisor varchar, nombre_comercial varchar, regimen_emisor varchar, RFC_receptor varchar,
    nombre_cliente varchar, codigo_receptor varchar, regimen_receptor varchar, fiscal varchar,
    fecha_timbrado timestamp, estado varchar, numero_linea int, clave_producto varchar,
    unidad_SAT varchar, cantidad numeric, nombre_articulo text, precio numeric, importe numeric,
    objeto_impuesto varchar)
LANGUAGE sql STABLE AS $$
    SELECT t.traslado, 'T'::varchar, t.traslado::varchar, t.fecha, 'XXX'::varchar, 0::numeric, 0::numeric,
           de.codigo_postal, '01'::varchar, replace(n.RFC, ' ', '')::varchar, n.nombre_comercial,
           n.regimen_SAT::varchar, replace(n.RFC, ' ', '')::varchar, n.nombre_comercial,
           de.codigo_postal, n.regimen_SAT::varchar, tc.fiscal, tc.fecha_certificacion,
           t.estado_actual, d.numero_linea, a.producto_SAT, u.unidad_SAT, d.cantidad,
           a.nombre_articulo, 0::numeric, 0::numeric, '01'::varchar
      FROM Traslados_Timbrados t
      JOIN Detalles_Traslados d ON d.traslado = t.traslado
      JOIN Articulos a ON a.articulo = d.articulo
      JOIN Unidades_Medida u ON u.unidad_medida = a.unidad_medida
      JOIN Sucursales s ON s.sucursal = t.sucursal
      JOIN Nombres_Comerciales n ON n.comercial = s.comercial
      LEFT JOIN Domicilios de ON de.domicilio = s.domicilio
      LEFT JOIN Traslados_CFDI tc ON tc.traslado = t.traslado
     WHERE t.traslado = nTraslado
     ORDER BY d.numero_linea $$;
