-- Stand-in for the tables this project adds to the ERP's SQL Server (see the README): error log,
-- cancellation tracking and API keys, with the T-SQL batch the tracking upsert sends, ported to
-- one function that the SqlClient stand-in calls in its place.
SET search_path = dbo, public;

CREATE TABLE Errores_Timbrado (
    error serial PRIMARY KEY, folio int, tipo_proceso char(40), clasificacion char(40),
    fecha_registro timestamp(3), errores text);
CREATE TABLE Errores_Timbrado_Origen (
    error int REFERENCES Errores_Timbrado, aplicacion varchar(40), version varchar(40));

CREATE TABLE Service_ApiKeys (
    Id serial PRIMARY KEY, Descripcion varchar(100), HashKey bytea, SaltKey bytea,
    Iteraciones int NOT NULL DEFAULT 100000, Activa boolean NOT NULL DEFAULT true,
    usos int NOT NULL DEFAULT 0, ultimo_uso timestamp(3));
CREATE FUNCTION sp_Service_ApiKeys_RegistrarUso(Id int) RETURNS void LANGUAGE sql AS $$
    UPDATE Service_ApiKeys k SET usos = k.usos + 1, ultimo_uso = localtimestamp(3) WHERE k.Id = $1 $$;

CREATE TABLE CFDI_Cancelacion_Seguimiento (
    tipo char(1) NOT NULL, folio int NOT NULL, uuid char(36), rfc_emisor varchar(13),
    rfc_receptor varchar(13), total numeric(18,6), estado varchar(20) NOT NULL,
    origen varchar(10) NOT NULL, motivo char(2), folio_sustituto varchar(36),
    usuario_solicito int, usuario_confirmo int, solicitada_utc timestamp, plazo_limite_utc timestamp,
    ultima_consulta_utc timestamp, confirmada_utc timestamp, sat_estado varchar(20),
    sat_estatus_cancelacion varchar(60), sat_es_cancelable varchar(40), sat_codigo_estatus varchar(120),
    consultas int NOT NULL DEFAULT 0, consultas_fallidas int NOT NULL DEFAULT 0,
    intentos_confirmacion_fallidos int NOT NULL DEFAULT 0, acuse_persistido boolean NOT NULL DEFAULT false,
    nota varchar(400), ultimo_error varchar(400), ultimo_error_utc timestamp,
    aplicacion varchar(40), version varchar(40), creado timestamp, actualizado timestamp,
    PRIMARY KEY (tipo, folio));
CREATE TABLE CFDI_Cancelacion_Eventos (
    evento_id serial PRIMARY KEY, tipo char(1), folio int, evento varchar(20),
    estado_anterior varchar(20), estado_nuevo varchar(20), sat_estado varchar(20), usuario int,
    detalle varchar(500), aplicacion varchar(40), version varchar(40), momento_utc timestamp);

-- SqlRepositorioSeguimientoCancelacion.SqlUpsertSolicitud, statement for statement: update the
-- open (or reopened) row, else insert it; answers resultado (ALTA / ACTUALIZADA / SIN_CAMBIO /
-- REABIERTA) and estado_previo.
CREATE FUNCTION CFDI_Cancelacion_Seguimiento_Upsert(
    tipo text, folio int, uuid text, rfc_emisor text, rfc_receptor text, total numeric,
    estado text, origen text, motivo text, folio_sustituto text, usuario_solicito int,
    solicitada_utc timestamp, plazo_limite_utc timestamp, sat_estado text, sat_estatus text,
    sat_cancelable text, sat_codigo text, ultima_consulta_utc timestamp, consultas int,
    confirmada_utc timestamp, usuario_confirmo int, acuse_persistido boolean, aplicacion text,
    version text, ahora_utc timestamp, reabrir boolean,
    OUT resultado text, OUT estado_previo text)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
DECLARE
    reabriendo boolean;
    filas_actualizadas int;
    filas_insertadas int := 0;
BEGIN
    SELECT s.estado INTO estado_previo FROM CFDI_Cancelacion_Seguimiento s
     WHERE s.tipo = tipo AND s.folio = folio;
    reabriendo := COALESCE(estado_previo IN ('CONFIRMADA','ABANDONADA') AND reabrir, false);

    UPDATE CFDI_Cancelacion_Seguimiento s
       SET uuid             = COALESCE(uuid, s.uuid),
           rfc_emisor       = COALESCE(rfc_emisor, s.rfc_emisor),
           rfc_receptor     = COALESCE(rfc_receptor, s.rfc_receptor),
           total            = COALESCE(total, s.total),
           estado           = CASE WHEN estado = 'SOLICITADA' AND s.estado IN ('EN_PROCESO','CONFIRMABLE')
                                   THEN s.estado ELSE estado END,
           motivo           = COALESCE(s.motivo, motivo),
           folio_sustituto  = COALESCE(folio_sustituto, s.folio_sustituto),
           usuario_solicito = COALESCE(s.usuario_solicito, usuario_solicito),
           solicitada_utc   = CASE WHEN estado = 'SOLICITADA' AND s.estado NOT IN ('EN_PROCESO','CONFIRMABLE')
                                   THEN solicitada_utc ELSE COALESCE(s.solicitada_utc, solicitada_utc) END,
           plazo_limite_utc = CASE WHEN estado = 'SOLICITADA' AND s.estado NOT IN ('EN_PROCESO','CONFIRMABLE')
                                   THEN plazo_limite_utc ELSE COALESCE(s.plazo_limite_utc, plazo_limite_utc) END,
           sat_estado              = CASE WHEN reabriendo THEN sat_estado ELSE COALESCE(sat_estado, s.sat_estado) END,
           sat_estatus_cancelacion = CASE WHEN reabriendo THEN sat_estatus ELSE COALESCE(sat_estatus, s.sat_estatus_cancelacion) END,
           sat_es_cancelable       = CASE WHEN reabriendo THEN sat_cancelable ELSE COALESCE(sat_cancelable, s.sat_es_cancelable) END,
           sat_codigo_estatus      = CASE WHEN reabriendo THEN sat_codigo ELSE COALESCE(sat_codigo, s.sat_codigo_estatus) END,
           ultima_consulta_utc     = CASE WHEN reabriendo THEN ultima_consulta_utc ELSE COALESCE(ultima_consulta_utc, s.ultima_consulta_utc) END,
           consultas        = CASE WHEN estado = 'SOLICITADA' AND s.estado NOT IN ('EN_PROCESO','CONFIRMABLE') THEN consultas
                                   WHEN reabriendo THEN s.consultas + consultas
                                   ELSE s.consultas END,
           confirmada_utc   = CASE WHEN reabriendo THEN NULL ELSE s.confirmada_utc END,
           usuario_confirmo = CASE WHEN reabriendo THEN NULL ELSE s.usuario_confirmo END,
           acuse_persistido = CASE WHEN reabriendo THEN false ELSE s.acuse_persistido END,
           intentos_confirmacion_fallidos = CASE WHEN reabriendo THEN 0 ELSE s.intentos_confirmacion_fallidos END,
           ultimo_error     = NULL,
           ultimo_error_utc = NULL,
           aplicacion       = aplicacion,
           version          = version,
           actualizado      = ahora_utc
     WHERE s.tipo = tipo AND s.folio = folio
       AND (s.estado NOT IN ('CONFIRMADA','ABANDONADA') OR reabrir);
    GET DIAGNOSTICS filas_actualizadas = ROW_COUNT;

    IF filas_actualizadas = 0 THEN
        INSERT INTO CFDI_Cancelacion_Seguimiento
            (tipo, folio, uuid, rfc_emisor, rfc_receptor, total, estado, origen,
             motivo, folio_sustituto, usuario_solicito, solicitada_utc,
             plazo_limite_utc, sat_estado, sat_estatus_cancelacion, sat_es_cancelable,
             sat_codigo_estatus, ultima_consulta_utc, consultas, confirmada_utc,
             usuario_confirmo, acuse_persistido, aplicacion, version, creado, actualizado)
        SELECT tipo, folio, uuid, rfc_emisor, rfc_receptor, total, estado, origen,
               motivo, folio_sustituto, usuario_solicito, solicitada_utc,
               plazo_limite_utc, sat_estado, sat_estatus, sat_cancelable,
               sat_codigo, ultima_consulta_utc, consultas, confirmada_utc,
               usuario_confirmo, acuse_persistido, aplicacion, version, ahora_utc, ahora_utc
        WHERE NOT EXISTS (SELECT 1 FROM CFDI_Cancelacion_Seguimiento s
                          WHERE s.tipo = tipo AND s.folio = folio);
        GET DIAGNOSTICS filas_insertadas = ROW_COUNT;
    END IF;

    resultado := CASE
        WHEN filas_insertadas > 0 THEN 'ALTA'
        WHEN filas_actualizadas > 0 AND estado_previo IN ('CONFIRMADA','ABANDONADA') THEN 'REABIERTA'
        WHEN filas_actualizadas > 0 THEN 'ACTUALIZADA'
        ELSE 'SIN_CAMBIO'
    END;
END $$;
