-- Stand-in for SQL Server (see the README): the T-SQL built-ins the code calls, as PostgreSQL
-- functions and operators, so most statements run with no text rewrite. Loaded first by
-- scripts/db.sh; everything lives in schema dbo (search_path = dbo, public).
CREATE SCHEMA dbo;
SET search_path = dbo, public;

CREATE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
-- ISNULL(bitcolumn, 0): a BIT column is boolean here.
CREATE FUNCTION isnull(boolean, integer) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2 <> 0)';
CREATE FUNCTION len(text) RETURNS integer
    LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1))';
CREATE FUNCTION space(integer) RETURNS text
    LANGUAGE sql IMMUTABLE AS 'SELECT repeat('' '', $1)';
CREATE FUNCTION getdate() RETURNS timestamp(3)
    LANGUAGE sql STABLE AS 'SELECT localtimestamp(3)';
CREATE FUNCTION object_id(text) RETURNS integer
    LANGUAGE sql STABLE AS 'SELECT to_regclass($1)::oid::integer';
CREATE FUNCTION col_length(text, text) RETURNS integer LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN a.atttypmod > 4 THEN a.atttypmod - 4 ELSE a.attlen END
      FROM pg_attribute a
     WHERE a.attrelid = to_regclass($1) AND a.attname = lower($2) AND NOT a.attisdropped $$;
-- TRY_CONVERT(INT, x): NULL when x is not an integer.
CREATE FUNCTION try_int(text) RETURNS integer LANGUAGE plpgsql IMMUTABLE AS $$
BEGIN
    RETURN trim($1)::integer;
EXCEPTION WHEN others THEN
    RETURN NULL;
END $$;

-- '+' between strings concatenates (NULL stays NULL, as in T-SQL).
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
-- A BIT column compared with 1 or 0.
CREATE FUNCTION bit_igual(boolean, integer) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE FUNCTION bit_distinto(boolean, integer) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = bit_igual, NEGATOR = <>);
CREATE OPERATOR <> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = bit_distinto, NEGATOR = =);

-- sp_getapplock / sp_releaseapplock over advisory locks: 0 = granted, -1 = timed out (only
-- @LockTimeout = 0 is called, so a busy lock is refused at once), 0 / -999 on release.
CREATE FUNCTION sp_getapplock(resource text, lockmode text, lockowner text DEFAULT 'Transaction',
                              locktimeout integer DEFAULT -1, dbprincipal text DEFAULT NULL)
RETURNS integer LANGUAGE plpgsql AS $$
BEGIN
    IF lower(lockowner) = 'session' THEN
        IF locktimeout = 0 THEN
            RETURN CASE WHEN pg_try_advisory_lock(hashtext(resource)) THEN 0 ELSE -1 END;
        END IF;
        PERFORM pg_advisory_lock(hashtext(resource));
    ELSE
        IF locktimeout = 0 THEN
            RETURN CASE WHEN pg_try_advisory_xact_lock(hashtext(resource)) THEN 0 ELSE -1 END;
        END IF;
        PERFORM pg_advisory_xact_lock(hashtext(resource));
    END IF;
    RETURN 0;
END $$;
CREATE FUNCTION sp_releaseapplock(resource text, lockowner text DEFAULT 'Transaction',
                                  dbprincipal text DEFAULT NULL)
RETURNS integer LANGUAGE sql AS $$
    SELECT CASE WHEN pg_advisory_unlock(hashtext(resource)) THEN 0 ELSE -999 END $$;
