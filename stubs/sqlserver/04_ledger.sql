-- Stand-in for the crash-safe stamping ledger this project adds to the ERP's SQL Server (see
-- the README): dbo.CFDI_Timbrado_Ledger and the 14 CFDI_Ledger_* procedures that
-- Timbrado/SqlLedgerTimbrado.cs calls, as functions with the same parameter names (optional
-- ones defaulted, outputs as OUT columns). Each call is one statement, so one transaction: a
-- claim inserts the row or locks it (FOR UPDATE), which makes concurrent claimants queue and
-- only one of them win. Times are UTC.
--
-- States: EN_PROCESO (claimed; lease_hasta bounds the attempt), TIMBRADO (uuid kept),
-- FALLIDO (released: the PAC refused without stamping, free to claim again), REVISION (no
-- evidence either way: a person resolves it), CANCEL_SOLICITADO and CANCELADO (after TIMBRADO).
SET search_path = dbo, public;

CREATE TABLE CFDI_Timbrado_Ledger (
    tipo char(1) NOT NULL CHECK (tipo IN ('F','P','E','T')), folio int NOT NULL,
    rfc_emisor varchar(13), estado varchar(20) NOT NULL, uuid varchar(50),
    intento int NOT NULL DEFAULT 1, intentos int NOT NULL DEFAULT 1, duenio varchar(160),
    lease_hasta timestamp, envio_iniciado timestamp,
    soporta_marca_envio boolean NOT NULL DEFAULT false, motivo varchar(400),
    primera_vez timestamp NOT NULL, actualizado timestamp NOT NULL,
    pre_timbre bytea, pre_timbre_creado timestamp, aplicacion varchar(40), version varchar(40),
    CONSTRAINT pk_cfdi_timbrado_ledger PRIMARY KEY (tipo, folio));

CREATE FUNCTION ledger_ahora() RETURNS timestamp LANGUAGE sql STABLE AS
    $$ SELECT (now() AT TIME ZONE 'UTC')::timestamp(3) $$;

-- Claims the folio. RECLAMADO: a new row, a released one, or an expired attempt taken over
-- (vencido_out). An expired attempt that may have reached the PAC is taken over only after the
-- in-flight window since its send marker (EN_PROCESO until then); a caller that sends no window
-- gets REVISION for it instead. One whose owner declared the marker and never sent is safe to
-- take over at once.
CREATE FUNCTION CFDI_Ledger_Reclamar(tipo text, folio int, rfc_emisor text, lease_seg int,
    duenio text, aplicacion text, version text, soporta_marca_envio boolean DEFAULT false,
    ventana_vuelo_seg int DEFAULT NULL, OUT resultado text, OUT uuid text, OUT intento_out int,
    OUT vencido_out boolean, OUT segundos_restantes int)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
DECLARE
    r CFDI_Timbrado_Ledger;
    ahora timestamp := ledger_ahora();
    hasta timestamp := ledger_ahora() + make_interval(secs => lease_seg);
BEGIN
    vencido_out := false;
    INSERT INTO CFDI_Timbrado_Ledger (tipo, folio, rfc_emisor, estado, duenio, lease_hasta,
        soporta_marca_envio, primera_vez, actualizado, aplicacion, version)
    VALUES (tipo, folio, rfc_emisor, 'EN_PROCESO', duenio, hasta, COALESCE(soporta_marca_envio, false),
        ahora, ahora, aplicacion, version)
    ON CONFLICT ON CONSTRAINT pk_cfdi_timbrado_ledger DO NOTHING;
    IF FOUND THEN
        resultado := 'RECLAMADO';
        intento_out := 1;
        RETURN;
    END IF;

    SELECT * INTO r FROM CFDI_Timbrado_Ledger l WHERE l.tipo = tipo AND l.folio = folio FOR UPDATE;
    uuid := r.uuid;
    intento_out := r.intento;
    IF r.estado = 'TIMBRADO' THEN resultado := 'YA_TIMBRADO'; RETURN; END IF;
    IF r.estado IN ('CANCEL_SOLICITADO', 'CANCELADO') THEN resultado := 'CANCELADO'; RETURN; END IF;
    IF r.estado NOT IN ('EN_PROCESO', 'FALLIDO') THEN resultado := r.estado; RETURN; END IF;

    IF r.estado = 'EN_PROCESO' THEN
        IF r.lease_hasta > ahora THEN
            resultado := 'EN_PROCESO';
            segundos_restantes := ceil(extract(epoch FROM r.lease_hasta - ahora));
            RETURN;
        END IF;
        IF NOT (r.soporta_marca_envio AND r.envio_iniciado IS NULL) THEN
            IF ventana_vuelo_seg IS NULL THEN
                UPDATE CFDI_Timbrado_Ledger l SET estado = 'REVISION', lease_hasta = NULL, actualizado = ahora,
                       motivo = 'Lease vencido sin saber si el intento llegó al PAC'
                 WHERE l.tipo = tipo AND l.folio = folio;
                resultado := 'REVISION';
                RETURN;
            END IF;
            IF r.envio_iniciado + make_interval(secs => ventana_vuelo_seg) > ahora THEN
                resultado := 'EN_PROCESO';
                segundos_restantes := ceil(extract(epoch FROM
                    r.envio_iniciado + make_interval(secs => ventana_vuelo_seg) - ahora));
                RETURN;
            END IF;
        END IF;
        vencido_out := true;
    END IF;

    UPDATE CFDI_Timbrado_Ledger l
       SET estado = 'EN_PROCESO', intento = l.intento + 1, intentos = l.intentos + 1,
           duenio = duenio, lease_hasta = hasta, envio_iniciado = NULL,
           soporta_marca_envio = COALESCE(soporta_marca_envio, false),
           rfc_emisor = COALESCE(rfc_emisor, l.rfc_emisor), aplicacion = aplicacion,
           version = version, actualizado = ahora
     WHERE l.tipo = tipo AND l.folio = folio
    RETURNING l.intento INTO intento_out;
    resultado := 'RECLAMADO';
END $$;

-- Records that the attempt is about to reach the PAC; only the current attempt (when given).
CREATE FUNCTION CFDI_Ledger_MarcarEnvio(tipo text, folio int, intento int DEFAULT NULL, OUT filas int)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
BEGIN
    UPDATE CFDI_Timbrado_Ledger l SET envio_iniciado = ledger_ahora(), soporta_marca_envio = true,
           actualizado = ledger_ahora()
     WHERE l.tipo = tipo AND l.folio = folio AND l.estado = 'EN_PROCESO'
       AND (intento IS NULL OR l.intento = intento);
    GET DIAGNOSTICS filas = ROW_COUNT;
END $$;

-- Consecrates the UUID; conflicto when the row already holds a different one (then untouched).
CREATE FUNCTION CFDI_Ledger_MarcarTimbrado(tipo text, folio int, uuid text, OUT conflicto boolean)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
DECLARE
    r CFDI_Timbrado_Ledger;
BEGIN
    conflicto := false;
    INSERT INTO CFDI_Timbrado_Ledger (tipo, folio, estado, uuid, primera_vez, actualizado)
    VALUES (tipo, folio, 'TIMBRADO', uuid, ledger_ahora(), ledger_ahora())
    ON CONFLICT ON CONSTRAINT pk_cfdi_timbrado_ledger DO NOTHING;
    IF FOUND THEN RETURN; END IF;
    SELECT * INTO r FROM CFDI_Timbrado_Ledger l WHERE l.tipo = tipo AND l.folio = folio FOR UPDATE;
    IF r.uuid IS NOT NULL AND upper(r.uuid) <> upper(uuid) THEN
        conflicto := true;
        RETURN;
    END IF;
    UPDATE CFDI_Timbrado_Ledger l SET estado = 'TIMBRADO', uuid = uuid, lease_hasta = NULL,
           actualizado = ledger_ahora()
     WHERE l.tipo = tipo AND l.folio = folio AND l.estado NOT IN ('CANCEL_SOLICITADO', 'CANCELADO');
END $$;

-- Releases the attempt the PAC refused without stamping (attempt guard as in MarcarEnvio).
CREATE FUNCTION CFDI_Ledger_Liberar(tipo text, folio int, motivo text, intento int DEFAULT NULL,
    OUT filas int)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
BEGIN
    UPDATE CFDI_Timbrado_Ledger l SET estado = 'FALLIDO', motivo = motivo, lease_hasta = NULL,
           envio_iniciado = NULL, actualizado = ledger_ahora()
     WHERE l.tipo = tipo AND l.folio = folio AND l.estado = 'EN_PROCESO'
       AND (intento IS NULL OR l.intento = intento);
    GET DIAGNOSTICS filas = ROW_COUNT;
END $$;

CREATE FUNCTION CFDI_Ledger_MarcarCancelSolicitado(tipo text, folio int) RETURNS void LANGUAGE sql AS $$
    UPDATE CFDI_Timbrado_Ledger l SET estado = 'CANCEL_SOLICITADO', actualizado = ledger_ahora()
     WHERE l.tipo = $1 AND l.folio = $2 AND l.estado = 'TIMBRADO' $$;
CREATE FUNCTION CFDI_Ledger_MarcarCancelado(tipo text, folio int) RETURNS void LANGUAGE sql AS $$
    UPDATE CFDI_Timbrado_Ledger l SET estado = 'CANCELADO', actualizado = ledger_ahora()
     WHERE l.tipo = $1 AND l.folio = $2 AND l.estado IN ('TIMBRADO', 'CANCEL_SOLICITADO') $$;
CREATE FUNCTION CFDI_Ledger_MarcarRevision(tipo text, folio int, motivo text) RETURNS void LANGUAGE sql AS $$
    UPDATE CFDI_Timbrado_Ledger l SET estado = 'REVISION', motivo = $3, lease_hasta = NULL,
           actualizado = ledger_ahora()
     WHERE l.tipo = $1 AND l.folio = $2 AND l.estado IN ('EN_PROCESO', 'FALLIDO') $$;

-- Manual resolution of a REVISION row (or, when allowed, a live EN_PROCESO one).
CREATE FUNCTION CFDI_Ledger_Resolver(tipo text, folio int, destino text, uuid text DEFAULT NULL,
    motivo text DEFAULT NULL, permitir_en_proceso boolean DEFAULT false, OUT filas int)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
BEGIN
    IF destino NOT IN ('TIMBRADO', 'FALLIDO') OR (destino = 'TIMBRADO' AND uuid IS NULL) THEN
        RAISE EXCEPTION 'CFDI_Ledger_Resolver: destino % sin los datos que pide', destino;
    END IF;
    UPDATE CFDI_Timbrado_Ledger l
       SET estado = destino, uuid = CASE WHEN destino = 'TIMBRADO' THEN uuid ELSE l.uuid END,
           motivo = COALESCE(motivo, l.motivo), lease_hasta = NULL,
           envio_iniciado = CASE WHEN destino = 'FALLIDO' THEN NULL ELSE l.envio_iniciado END,
           actualizado = ledger_ahora()
     WHERE l.tipo = tipo AND l.folio = folio
       AND (l.estado = 'REVISION' OR (permitir_en_proceso AND l.estado = 'EN_PROCESO'))
       AND (destino = 'FALLIDO' OR l.uuid IS NULL OR upper(l.uuid) = upper(uuid));
    GET DIAGNOSTICS filas = ROW_COUNT;
END $$;

-- Attempts whose lease expired (and REVISION rows when asked), or that one folio. Columns in the
-- order of EntradaLedgerVencida: tipo, folio, rfc_emisor, duenio, envio_iniciado, intento, estado.
CREATE FUNCTION CFDI_Ledger_ListarVencidos(incluir_revision boolean DEFAULT false,
    tipo text DEFAULT NULL, folio int DEFAULT NULL)
RETURNS TABLE (l_tipo char(1), l_folio int, l_rfc_emisor varchar, l_duenio varchar,
    l_envio_iniciado timestamp, l_intento int, l_estado varchar)
LANGUAGE sql STABLE AS $$
    SELECT l.tipo, l.folio, l.rfc_emisor, l.duenio, l.envio_iniciado, l.intento, l.estado
      FROM CFDI_Timbrado_Ledger l
     WHERE ((l.estado = 'EN_PROCESO' AND l.lease_hasta <= ledger_ahora())
            OR (COALESCE($1, false) AND l.estado = 'REVISION'))
       AND ($2 IS NULL OR l.tipo = $2) AND ($3 IS NULL OR l.folio = $3)
     ORDER BY l.primera_vez, l.tipo, l.folio $$;

-- The sealed XML sent to the PAC, kept on the row (also after stamping) to look its UUID up.
CREATE FUNCTION CFDI_Ledger_GuardarPreTimbre(tipo text, folio int, xml bytea, rfc_emisor text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE CFDI_Timbrado_Ledger l SET pre_timbre = $3, pre_timbre_creado = ledger_ahora(),
           rfc_emisor = COALESCE($4, l.rfc_emisor), actualizado = ledger_ahora()
     WHERE l.tipo = $1 AND l.folio = $2 $$;
CREATE FUNCTION CFDI_Ledger_LeerPreTimbre(tipo text, folio int)
RETURNS TABLE (xml bytea, creado timestamp) LANGUAGE sql STABLE AS $$
    SELECT l.pre_timbre, l.pre_timbre_creado FROM CFDI_Timbrado_Ledger l
     WHERE l.tipo = $1 AND l.folio = $2 $$;

CREATE FUNCTION CFDI_Ledger_ListarTimbrados()
RETURNS TABLE (tipo char(1), folio int, uuid varchar, rfc_emisor varchar) LANGUAGE sql STABLE AS $$
    SELECT l.tipo, l.folio, l.uuid, l.rfc_emisor FROM CFDI_Timbrado_Ledger l
     WHERE l.estado = 'TIMBRADO' AND l.uuid IS NOT NULL
     ORDER BY l.tipo, l.folio $$;

-- The UUID of a TIMBRADO row whose folio has no fiscal row in the ERP.
CREATE FUNCTION CFDI_Ledger_LeerHuerfano(tipo text, folio int, OUT uuid text)
LANGUAGE sql STABLE AS $$
    SELECT l.uuid FROM CFDI_Timbrado_Ledger l
     WHERE l.tipo = $1 AND l.folio = $2 AND l.estado = 'TIMBRADO' AND l.uuid IS NOT NULL
       AND NOT EXISTS (SELECT 1 FROM Facturas_CFDI x WHERE l.tipo = 'F' AND x.factura = l.folio AND x.fiscal IS NOT NULL)
       AND NOT EXISTS (SELECT 1 FROM Documentos_CFDI x WHERE l.tipo IN ('P','E') AND x.documento = l.folio AND x.fiscal IS NOT NULL)
       AND NOT EXISTS (SELECT 1 FROM Traslados_CFDI x WHERE l.tipo = 'T' AND x.traslado = l.folio AND x.fiscal IS NOT NULL) $$;
