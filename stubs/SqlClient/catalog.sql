-- Stand-in for SQL Server's catalog (the SQL Server stand-in, not project code): run on each
-- PostgreSQL database that the stand-in serves. User tables live in schema dbo, as on SQL Server;
-- names are folded to lower case, which keeps SQL Server's case-blind lookups working.
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS sys;
DO $$ BEGIN EXECUTE format('ALTER DATABASE %I SET search_path = dbo, public', current_database()); END $$;
SET search_path = dbo, public;

-- sys.objects: the user tables (type U) of schema dbo, and its functions, which stand in for
-- stored procedures (type P).
CREATE OR REPLACE VIEW sys.objects AS
  SELECT c.oid::int AS object_id, c.relname::text AS name, 'U'::text AS type
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE n.nspname = 'dbo' AND c.relkind IN ('r', 'p')
  UNION ALL
  SELECT p.oid::int, p.proname::text, 'P' FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE n.nspname = 'dbo';

CREATE OR REPLACE VIEW sys.columns AS
  SELECT a.attname::text AS name, a.attrelid::int AS object_id, NOT a.attnotnull AS is_nullable
  FROM pg_attribute a JOIN sys.objects o ON o.object_id = a.attrelid::int AND o.type = 'U'
  WHERE a.attnum > 0 AND NOT a.attisdropped;

CREATE OR REPLACE VIEW sys.triggers AS
  SELECT t.oid::int AS object_id, t.tgname::text AS name FROM pg_trigger t WHERE NOT t.tgisinternal;

-- OBJECT_ID(N'[dbo].[name]'): the table's or function's object_id, or NULL where there is none.
CREATE OR REPLACE FUNCTION public.object_id(name text) RETURNS int LANGUAGE sql STABLE AS
  $f$ SELECT COALESCE(to_regclass(lower(translate(name, '[]', '""')))::oid, to_regproc(lower(translate(name, '[]', '""')))::oid)::int $f$;

-- The sync runtime's scope tables, as a SQL Server database that the runtime has served holds
-- them: Provider.RemoveScope reads scope_info before anything is provisioned. The sync runtime
-- stand-in keeps what the tables held after the last sync in scope_sync_knowledge, which a setup
-- made before it lacks.
CREATE TABLE IF NOT EXISTS dbo.scope_info (scope_name varchar(100) NOT NULL, scope_config_id uuid);
ALTER TABLE dbo.scope_info ADD COLUMN IF NOT EXISTS scope_sync_knowledge text;
CREATE TABLE IF NOT EXISTS dbo.scope_config (config_id uuid NOT NULL, config_data text);
