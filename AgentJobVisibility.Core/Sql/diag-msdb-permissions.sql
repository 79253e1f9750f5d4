-- diag-msdb-permissions.sql: what this login may read in the agent database @database
SELECT o.object_name,
       HAS_PERMS_BY_NAME(QUOTENAME(@database) + N'.dbo.' + o.object_name, N'OBJECT', N'SELECT') AS can_select,
       HAS_DBACCESS(@database) AS has_db_access
FROM (VALUES (N'sysjobs'), (N'sysjobs_view'), (N'sysjobsteps'), (N'sysjobschedules'), (N'sysschedules'),
             (N'syscategories'), (N'sysjobhistory'), (N'sysjobactivity'), (N'syssessions'),
             (N'sysjobservers')) AS o (object_name);
