-- diag-msdb-sessions.sql: the newest agent sessions and their open activity rows
SELECT TOP (20) s.session_id, s.agent_start_date,
       (SELECT COUNT(*) FROM msdb.dbo.sysjobactivity AS a WHERE a.session_id = s.session_id) AS activity_rows,
       (SELECT COUNT(*) FROM msdb.dbo.sysjobactivity AS a
        WHERE a.session_id = s.session_id
          AND a.start_execution_date IS NOT NULL AND a.stop_execution_date IS NULL) AS open_rows
FROM msdb.dbo.syssessions AS s
ORDER BY s.session_id DESC;
