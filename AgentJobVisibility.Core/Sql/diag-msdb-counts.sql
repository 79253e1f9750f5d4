-- diag-msdb-counts.sql: row counts of the agent tables
SELECT (SELECT COUNT_BIG(*) FROM msdb.dbo.sysjobs)         AS jobs,
       (SELECT COUNT_BIG(*) FROM msdb.dbo.sysjobsteps)     AS job_steps,
       (SELECT COUNT_BIG(*) FROM msdb.dbo.sysschedules)    AS schedules,
       (SELECT COUNT_BIG(*) FROM msdb.dbo.sysjobschedules) AS job_schedules,
       (SELECT COUNT_BIG(*) FROM msdb.dbo.sysjobactivity)  AS job_activity,
       (SELECT COUNT_BIG(*) FROM msdb.dbo.syssessions)     AS agent_sessions,
       h.history_rows, h.min_instance_id, h.max_instance_id, h.min_run_date, h.max_run_date
FROM (SELECT COUNT_BIG(*) AS history_rows, MIN(instance_id) AS min_instance_id,
             MAX(instance_id) AS max_instance_id, MIN(run_date) AS min_run_date, MAX(run_date) AS max_run_date
      FROM msdb.dbo.sysjobhistory) AS h;
