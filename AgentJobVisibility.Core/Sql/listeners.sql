-- listeners.sql: listener names per availability group
SELECT ag.name AS ag_name,
       l.dns_name + CASE WHEN l.port IS NULL OR l.port = 1433 THEN N''
                         ELSE N',' + CAST(l.port AS nvarchar(10)) END AS listener_name
FROM sys.availability_group_listeners AS l
JOIN sys.availability_groups AS ag ON ag.group_id = l.group_id;
