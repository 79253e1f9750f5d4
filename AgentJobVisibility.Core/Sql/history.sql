-- history.sql: job history rows above @since_instance_id, the newest @max_rows, oldest first
SET NOCOUNT ON;
SELECT h.instance_id, h.job_id, h.step_id, h.step_name, h.run_status,
       h.run_date, h.run_time, h.run_duration, h.retries_attempted,
       h.sql_severity, h.message, h.server
FROM (SELECT TOP (@max_rows)
             instance_id, job_id, step_id, step_name, run_status,
             run_date, run_time, run_duration, retries_attempted,
             sql_severity, message, server
      FROM msdb.dbo.sysjobhistory
      WHERE instance_id > @since_instance_id
        AND run_date >= @from_date
      ORDER BY instance_id DESC) AS h
ORDER BY h.instance_id;
