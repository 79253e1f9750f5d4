-- availability-groups.sql: one row per availability group and database, with the local role
SELECT ag.name                         AS ag_name,
       /*IS_CONTAINED*/ CAST(0 AS bit) AS is_contained,
       rs.role_desc                    AS local_role,
       adc.database_name               AS database_name,
       ag.group_id                     AS group_id
FROM sys.availability_groups AS ag
LEFT JOIN sys.dm_hadr_availability_replica_states AS rs
       ON rs.group_id = ag.group_id AND rs.is_local = 1
LEFT JOIN sys.availability_databases_cluster AS adc
       ON adc.group_id = ag.group_id
ORDER BY ag.name, adc.database_name;
