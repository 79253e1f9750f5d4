-- jobs.sql: job definitions with category and owner
SELECT j.job_id,
       j.name,
       j.enabled,
       j.description,
       c.name                    AS category_name,
       SUSER_SNAME(j.owner_sid)  AS owner_login_name,
       j.date_created,
       j.date_modified
FROM msdb.dbo.sysjobs AS j
LEFT JOIN msdb.dbo.syscategories AS c ON c.category_id = j.category_id;
