-- availability-databases-visible.sql: how many databases on this instance are in an availability group
SELECT COUNT(*) AS group_databases
FROM sys.databases
WHERE replica_id IS NOT NULL;
