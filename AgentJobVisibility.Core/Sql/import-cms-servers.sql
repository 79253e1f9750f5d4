-- import-cms-servers.sql: servers registered on the Central Management Server
SELECT r.server_group_id, r.server_name, r.name, r.description
FROM msdb.dbo.sysmanagement_shared_registered_servers AS r
WHERE r.server_type = 0
ORDER BY r.server_name;
