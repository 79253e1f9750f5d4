-- diag-system-databases.sql: system databases and the msdb and master databases of contained groups
SELECT d.name AS database_name, d.database_id, d.state_desc, d.user_access_desc, d.is_read_only,
       CAST(CASE WHEN d.replica_id IS NOT NULL THEN 1 ELSE 0 END AS bit) AS in_group,
       HAS_DBACCESS(d.name) AS has_db_access
FROM sys.databases AS d
WHERE d.database_id <= 4 OR d.name LIKE N'%[_]msdb' OR d.name LIKE N'%[_]master'
ORDER BY d.database_id;
