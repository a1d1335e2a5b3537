-- Part of the stand-in for the ERP's SQL Server (tests and local runs only): the sample ERP database.
-- Loaded by stubs/start.sh into the PostgreSQL database "ERP" right after creating it.
\set ON_ERROR_STOP on

DO $$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'erpadmin') THEN
    CREATE ROLE erpadmin SUPERUSER LOGIN PASSWORD 'ErpAdmin.2026';
  END IF;
END $$;
SET ROLE erpadmin;

ALTER DATABASE "ERP" SET search_path = dbo, sys, public;
REVOKE CONNECT ON DATABASE "ERP" FROM PUBLIC;

CREATE SCHEMA dbo;
CREATE SCHEMA sys;
GRANT USAGE ON SCHEMA dbo TO PUBLIC;
GRANT USAGE ON SCHEMA sys TO PUBLIC;

-- ERP tables and the report views / procedure over them --------------------------------------------------

CREATE TABLE dbo.l_capifirm (nr int PRIMARY KEY, name varchar(50), title varchar(200));
INSERT INTO dbo.l_capifirm VALUES (1, '001', 'Ornek Ticaret A.S.'), (2, '002', 'Deneme Sanayi Ltd.');

CREATE TABLE dbo.lg_001_clfline (
  id serial, hesap_kodu varchar(30), hesap_adi varchar(100), tarih timestamp(0),
  borc numeric(18,2), alacak numeric(18,2), aciklama varchar(200), onayli boolean);
INSERT INTO dbo.lg_001_clfline (hesap_kodu, hesap_adi, tarih, borc, alacak, aciklama, onayli) VALUES
  ('120.01.001', 'Akin Gida',      '2026-01-05', 1000.00,    0.00, 'Satis faturasi', true),
  ('120.01.001', 'Akin Gida',      '2026-01-20',    0.00,  400.00, 'Tahsilat',       true),
  ('120.01.002', 'Beta Yapi',      '2026-01-25', 2500.50,    0.00, 'Satis faturasi', false),
  ('120.01.002', 'Beta Yapi',      '2026-02-10',    0.00, 1500.00, 'Tahsilat',       true),
  ('120.02.001', 'Cem Tekstil',    '2026-02-14',  750.25,    0.00, 'Satis faturasi', true),
  ('320.01.001', 'Delta Lojistik', '2026-02-28',    0.00, 1200.00, 'Alis faturasi',  true),
  ('320.01.001', 'Delta Lojistik', '2026-03-03', 1200.00,    0.00, 'Odeme',          true),
  ('320.01.002', 'Efe Enerji',     '2026-03-15',    0.00,  980.40, 'Alis faturasi',  false),
  ('100.01.001', 'Merkez Kasa',    '2026-03-20',  400.00,    0.00, 'Kasa tahsilat',  true),
  ('100.01.001', 'Merkez Kasa',    '2026-04-02',    0.00, 1200.00, 'Kasa odeme',     true),
  ('120.01.001', 'Akin Gida',      '2026-04-11', 3200.00,    0.00, 'Satis faturasi', true),
  ('120.02.001', 'Cem Tekstil',    '2026-04-28',    0.00,  750.25, 'Tahsilat',       false);

CREATE TABLE dbo.lg_001_stok (kod varchar(30), ad varchar(100), son_giris date, miktar numeric(18,3));
INSERT INTO dbo.lg_001_stok VALUES
  ('ST001', 'Un 50 kg',        '2026-03-01',  120.500),
  ('ST002', 'Seker 25 kg',     '2026-02-15',   80.000),
  ('ST003', 'Zeytinyagi 5 lt', '2026-04-10',   45.250),
  ('ST004', 'Pirinc 10 kg',    '2026-01-20',  200.000),
  ('ST005', 'Makarna 500 gr',  '2026-04-22', 1500.000);

CREATE VIEW dbo."RV_001_CARI_HAREKET" AS
  SELECT hesap_kodu AS "HesapKodu", hesap_adi AS "HesapAdi", tarih AS "Tarih", borc AS "Borc",
         alacak AS "Alacak", aciklama AS "Aciklama", onayli AS "Onayli"
  FROM dbo.lg_001_clfline;

CREATE VIEW dbo."RV_FIRMALAR" AS
  SELECT nr AS "FirmaNo", name AS "FirmaAdi", title AS "Unvan" FROM dbo.l_capifirm;

CREATE FUNCTION dbo."RV_001_STOK_LISTESI"()
  RETURNS TABLE ("StokKodu" varchar, "StokAdi" varchar, "SonGiris" date, "Miktar" numeric)
  LANGUAGE sql STABLE SECURITY DEFINER SET search_path = dbo, pg_temp
  AS $$ SELECT kod, ad, son_giris, miktar FROM dbo.lg_001_stok ORDER BY kod $$;

REVOKE ALL ON dbo.l_capifirm, dbo.lg_001_clfline, dbo.lg_001_stok, dbo."RV_001_CARI_HAREKET", dbo."RV_FIRMALAR"
  FROM PUBLIC;
REVOKE EXECUTE ON FUNCTION dbo."RV_001_STOK_LISTESI"() FROM PUBLIC;

-- SQL Server catalog views, over PostgreSQL's own catalog ------------------------------------------------

CREATE VIEW sys.schemas AS
  SELECT n.oid::int AS schema_id, n.nspname::varchar(128) AS name
  FROM pg_namespace n
  WHERE n.nspname NOT LIKE 'pg\_%' AND n.nspname <> 'information_schema';

CREATE VIEW sys.views AS
  SELECT c.oid::int AS object_id, c.relname::varchar(128) AS name, c.relnamespace::int AS schema_id
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE c.relkind = 'v' AND n.nspname NOT IN ('sys', 'public', 'information_schema') AND n.nspname NOT LIKE 'pg\_%';

CREATE VIEW sys.procedures AS
  SELECT p.oid::int AS object_id, p.proname::varchar(128) AS name, p.pronamespace::int AS schema_id
  FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
  WHERE n.nspname NOT IN ('sys', 'public', 'information_schema') AND n.nspname NOT LIKE 'pg\_%';

CREATE VIEW sys.server_principals AS
  SELECT rolname::varchar(128) AS name, (CASE WHEN rolcanlogin THEN 'S' ELSE 'R' END)::char(1) AS type
  FROM pg_roles WHERE rolname NOT LIKE 'pg\_%';

CREATE VIEW sys.database_principals AS
  SELECT rolname::varchar(128) AS name
  FROM pg_roles WHERE rolname NOT LIKE 'pg\_%' AND has_database_privilege(oid, current_database(), 'CONNECT');

CREATE VIEW sys.information_schema_columns AS
  SELECT n.nspname::varchar(128) AS table_schema, c.relname::varchar(128) AS table_name,
         a.attname::varchar(128) AS column_name, a.attnum::int AS ordinal_position,
         (CASE t.typname WHEN 'int4' THEN 'int' WHEN 'int8' THEN 'bigint' WHEN 'int2' THEN 'smallint'
            WHEN 'numeric' THEN 'decimal' WHEN 'float8' THEN 'float' WHEN 'float4' THEN 'real' WHEN 'bool' THEN 'bit'
            WHEN 'timestamp' THEN 'datetime' WHEN 'date' THEN 'date' WHEN 'varchar' THEN 'nvarchar'
            WHEN 'text' THEN 'nvarchar' WHEN 'bpchar' THEN 'nchar' ELSE t.typname::text END)::varchar(128) AS data_type,
         (CASE WHEN a.attnotnull THEN 'NO' ELSE 'YES' END)::varchar(3) AS is_nullable
  FROM pg_attribute a
  JOIN pg_class c ON c.oid = a.attrelid
  JOIN pg_namespace n ON n.oid = c.relnamespace
  JOIN pg_type t ON t.oid = a.atttypid
  WHERE a.attnum > 0 AND NOT a.attisdropped AND c.relkind IN ('r', 'v', 'm', 'p')
    AND n.nspname NOT IN ('sys', 'public', 'information_schema') AND n.nspname NOT LIKE 'pg\_%';

GRANT SELECT ON ALL TABLES IN SCHEMA sys TO PUBLIC;

-- SQL Server system procedures (called over RPC with named parameters) -----------------------------------

CREATE FUNCTION sys.sp_addlogin(loginame text, passwd text DEFAULT NULL, defdb text DEFAULT NULL)
  RETURNS void LANGUAGE plpgsql
  AS $$ BEGIN EXECUTE format('CREATE ROLE %I LOGIN PASSWORD %L', loginame, passwd); END $$;

CREATE FUNCTION sys.sp_password(old text DEFAULT NULL, new text DEFAULT NULL, loginame text DEFAULT NULL)
  RETURNS void LANGUAGE plpgsql
  AS $$ BEGIN EXECUTE format('ALTER ROLE %I PASSWORD %L', coalesce($3, session_user), $2); END $$;

CREATE FUNCTION sys.sp_grantdbaccess(loginame text, name_in_db text DEFAULT NULL)
  RETURNS void LANGUAGE plpgsql
  AS $$ BEGIN EXECUTE format('GRANT CONNECT ON DATABASE %I TO %I', current_database(), loginame); END $$;
