-- availability-groups-no-dmv.sql: availability groups and their local databases, role unknown
SELECT ag.name                         AS ag_name,
       /*IS_CONTAINED*/ CAST(0 AS bit) AS is_contained,
       CAST(NULL AS nvarchar(60))      AS local_role,
       d.name                          AS database_name,
       ag.group_id                     AS group_id
FROM sys.availability_groups AS ag
LEFT JOIN sys.availability_replicas AS ar
       ON ar.group_id = ag.group_id
LEFT JOIN sys.databases AS d
       ON d.replica_id = ar.replica_id
ORDER BY ag.name, d.name;
