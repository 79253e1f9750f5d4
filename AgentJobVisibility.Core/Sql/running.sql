-- running.sql: jobs running now, with start time and last completed step
SET NOCOUNT ON;
SELECT a.job_id, a.start_execution_date, a.last_executed_step_id
FROM msdb.dbo.sysjobactivity AS a
WHERE a.session_id = (SELECT MAX(s.session_id) FROM msdb.dbo.syssessions AS s)
  AND a.start_execution_date IS NOT NULL
  AND a.stop_execution_date IS NULL;
