-- availability-replicas-no-dmv.sql: replicas per availability group, primary unknown
SELECT ar.group_id,
       ar.replica_server_name,
       ar.availability_mode_desc,
       ar.failover_mode_desc,
       CAST(NULL AS varchar(128))        AS primary_replica,
       /*IS_DISTRIBUTED*/ CAST(0 AS bit) AS is_distributed
FROM sys.availability_replicas AS ar
JOIN sys.availability_groups AS ag ON ag.group_id = ar.group_id;
