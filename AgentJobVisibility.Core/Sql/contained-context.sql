-- contained-context.sql: the contained availability group this connection is inside, if any
SELECT s.contained_availability_group_id, ag.name AS ag_name
FROM sys.dm_exec_sessions AS s
LEFT JOIN sys.availability_groups AS ag ON ag.group_id = s.contained_availability_group_id
WHERE s.session_id = @@SPID;
