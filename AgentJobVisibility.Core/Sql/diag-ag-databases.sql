-- diag-ag-databases.sql: the databases of each availability group and their local state
SELECT ag.name AS ag_name, adc.database_name, d.state_desc,
       CAST(CASE WHEN d.replica_id IS NOT NULL THEN 1 ELSE 0 END AS bit) AS is_joined_here
FROM sys.availability_databases_cluster AS adc
JOIN sys.availability_groups AS ag ON ag.group_id = adc.group_id
LEFT JOIN sys.databases AS d ON d.name = adc.database_name
ORDER BY ag.name, adc.database_name;
