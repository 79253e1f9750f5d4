-- diag-replica-states.sql: the state of each replica as this server sees it
SELECT ag.name AS ag_name, ar.replica_server_name, rs.is_local, rs.role_desc,
       rs.operational_state_desc, rs.connected_state_desc, rs.synchronization_health_desc,
       rs.recovery_health_desc, rs.last_connect_error_number,
       gs.primary_replica AS primary_replica_server_name
FROM sys.dm_hadr_availability_replica_states AS rs
JOIN sys.availability_replicas AS ar ON ar.replica_id = rs.replica_id
JOIN sys.availability_groups AS ag ON ag.group_id = rs.group_id
LEFT JOIN sys.dm_hadr_availability_group_states AS gs ON gs.group_id = rs.group_id
ORDER BY ag.name, ar.replica_server_name;
