-- diag-msdb-history-servers.sql: history rows per server that executed them
SELECT h.server AS executed_on_server_name,
       COUNT_BIG(*) AS history_rows,
       SUM(CASE WHEN h.step_id = 0 THEN 1 ELSE 0 END) AS job_outcomes,
       MIN(h.run_date) AS first_run_date, MAX(h.run_date) AS last_run_date,
       MIN(h.instance_id) AS min_instance_id, MAX(h.instance_id) AS max_instance_id
FROM msdb.dbo.sysjobhistory AS h
GROUP BY h.server
ORDER BY history_rows DESC;
