-- diag-availability-replicas.sql: the replicas of each availability group
SELECT ag.name AS ag_name, ar.replica_server_name,
       ar.availability_mode_desc, ar.failover_mode_desc,
       ar.session_timeout, ar.backup_priority,
       ar.primary_role_allow_connections_desc, ar.secondary_role_allow_connections_desc,
       ar.endpoint_url AS endpoint_address, ar.read_only_routing_url AS read_only_routing_address
FROM sys.availability_replicas AS ar
JOIN sys.availability_groups AS ag ON ag.group_id = ar.group_id
ORDER BY ag.name, ar.replica_server_name;
