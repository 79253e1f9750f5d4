-- diag-msdb-job-servers.sql: jobs per target server of multi-server administration
SELECT js.server_id,
       CASE WHEN js.server_id = 0 THEN N'(local)' ELSE ts.server_name END AS target_server_name,
       COUNT(*) AS jobs
FROM msdb.dbo.sysjobservers AS js
LEFT JOIN msdb.dbo.systargetservers AS ts ON ts.server_id = js.server_id
GROUP BY js.server_id, ts.server_name
ORDER BY js.server_id;
