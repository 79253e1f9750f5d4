-- job-steps.sql: job steps with their target database and classification flags
SELECT x.job_id,
       x.step_id,
       x.step_name,
       x.subsystem,
       CASE WHEN x.database_name IS NOT NULL
                 AND ISNULL(DB_ID(x.database_name), 5) > 4
            THEN x.database_name
            WHEN x.parsed_name IS NOT NULL
                 AND x.parsed_name NOT LIKE N'%[,%]%'
                 AND UPPER(x.parsed_name) NOT IN (N'USER_DATABASES', N'SYSTEM_DATABASES', N'ALL_DATABASES', N'AVAILABILITY_GROUP_DATABASES')
                 AND ISNULL(DB_ID(x.parsed_name), 5) > 4
            THEN x.parsed_name
       END AS database_name,
       CAST(CASE WHEN x.cmd LIKE N'%BACKUP DATABASE%'
                   OR (x.cmd LIKE N'%DATABASEBACKUP%' AND (x.cmd LIKE N'%@BACKUPTYPE%''FULL''%' OR x.cmd LIKE N'%@BACKUPTYPE%''DIFF''%'))
                 THEN 1 ELSE 0 END AS bit) AS is_backup_full,
       CAST(CASE WHEN x.cmd LIKE N'%BACKUP LOG%'
                   OR (x.cmd LIKE N'%DATABASEBACKUP%' AND x.cmd LIKE N'%@BACKUPTYPE%''LOG''%')
                 THEN 1 ELSE 0 END AS bit) AS is_backup_log,
       CAST(CASE WHEN x.cmd LIKE N'%INDEXOPTIMIZE%' OR x.cmd LIKE N'%ALTER INDEX%'
                   OR x.cmd LIKE N'%DBCC DBREINDEX%' OR x.cmd LIKE N'%DBCC INDEXDEFRAG%'
                 THEN 1 ELSE 0 END AS bit) AS is_index,
       CAST(CASE WHEN x.cmd LIKE N'%DATABASEINTEGRITYCHECK%' OR x.cmd LIKE N'%DBCC CHECKDB%'
                   OR x.cmd LIKE N'%DBCC CHECKTABLE%' OR x.cmd LIKE N'%DBCC CHECKALLOC%'
                   OR x.cmd LIKE N'%DBCC CHECKCATALOG%' OR x.cmd LIKE N'%DBCC CHECKFILEGROUP%'
                 THEN 1 ELSE 0 END AS bit) AS is_integrity,
       CAST(CASE WHEN x.cmd LIKE N'%UPDATE STATISTICS%' OR x.cmd LIKE N'%SP[_]UPDATESTATS%'
                 THEN 1 ELSE 0 END AS bit) AS is_statistics,
       CAST(CASE WHEN x.guard = 1
                   OR x.cmd LIKE N'%FN[_]HADR[_]%' OR x.cmd LIKE N'%DM[_]HADR[_]%'
                   OR x.cmd LIKE N'%AVAILABILITY[_]GROUPS%' OR x.cmd LIKE N'%AVAILABILITY[_]REPLICAS%'
                   OR x.cmd LIKE N'%AVAILABILITY[_]GROUP[_]DATABASES%' OR x.cmd LIKE N'%@AVAILABILITYGROUPS%'
                   OR x.cmd LIKE N'%DATABASEBACKUP%' OR x.cmd LIKE N'%INDEXOPTIMIZE%'
                 THEN 1 ELSE 0 END AS bit) AS is_ag_aware,
       CAST(x.guard AS bit) AS is_primary_guard
FROM (SELECT s.job_id, s.step_id, s.step_name, s.subsystem, s.database_name, c.cmd,
             CASE WHEN c.cmd LIKE N'%FN[_]HADR[_]IS[_]PRIMARY[_]REPLICA%'
                    OR (c.cmd LIKE N'%DM[_]HADR[_]AVAILABILITY[_]REPLICA[_]STATES%'
                        AND (c.cmd LIKE N'%PRIMARY%' OR c.cmd LIKE N'%ROLE = 1%' OR c.cmd LIKE N'%ROLE=1%'))
                  THEN 1 ELSE 0 END AS guard,
             CASE WHEN p.at > 0 AND CHARINDEX(N'''', c.cmd, p.at) > p.at
                  THEN SUBSTRING(ISNULL(s.command, N''), p.at, CHARINDEX(N'''', c.cmd, p.at) - p.at) END AS parsed_name
      FROM msdb.dbo.sysjobsteps AS s
      CROSS APPLY (SELECT UPPER(ISNULL(s.command, N'')) AS cmd) AS c
      CROSS APPLY (SELECT CASE WHEN PATINDEX(N'%@DATABASES = N''%', c.cmd) > 0
                               THEN PATINDEX(N'%@DATABASES = N''%', c.cmd) + 15
                               WHEN PATINDEX(N'%@DATABASES = ''%', c.cmd) > 0
                               THEN PATINDEX(N'%@DATABASES = ''%', c.cmd) + 14
                               ELSE 0 END AS at) AS p) AS x;
