-- import-related-servers.sql: replicas and listeners of the availability groups this server knows
SELECT ag.name AS ag_name, ar.replica_server_name AS server_name, N'replica' AS kind
FROM sys.availability_replicas AS ar
JOIN sys.availability_groups AS ag ON ag.group_id = ar.group_id
WHERE ar.replica_server_name IS NOT NULL /*NOT_DISTRIBUTED*/
UNION ALL
SELECT ag.name, l.dns_name + CASE WHEN l.port IS NULL OR l.port = 1433 THEN N''
                                  ELSE N',' + CAST(l.port AS nvarchar(10)) END, N'listener'
FROM sys.availability_group_listeners AS l
JOIN sys.availability_groups AS ag ON ag.group_id = l.group_id
WHERE l.dns_name IS NOT NULL /*NOT_DISTRIBUTED*/;
