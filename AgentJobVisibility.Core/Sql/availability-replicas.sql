-- availability-replicas.sql: replicas per availability group, with the current primary
SELECT ar.group_id,
       ar.replica_server_name,
       ar.availability_mode_desc,
       ar.failover_mode_desc,
       gs.primary_replica                AS primary_replica,
       /*IS_DISTRIBUTED*/ CAST(0 AS bit) AS is_distributed
FROM sys.availability_replicas AS ar
JOIN sys.availability_groups AS ag ON ag.group_id = ar.group_id
LEFT JOIN sys.dm_hadr_availability_group_states AS gs ON gs.group_id = ar.group_id;
