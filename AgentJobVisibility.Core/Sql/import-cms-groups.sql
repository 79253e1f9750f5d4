-- import-cms-groups.sql: the Central Management Server group tree
SELECT g.server_group_id, g.parent_id, g.name
FROM msdb.dbo.sysmanagement_shared_server_groups AS g
WHERE g.server_type = 0;
