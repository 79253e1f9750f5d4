-- connection-test.sql: the server, its version and edition, and whether job history is readable
SELECT CAST(SERVERPROPERTY('ServerName') AS nvarchar(128))               AS server_name,
       ISNULL(CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), N'') AS product_version,
       ISNULL(CAST(SERVERPROPERTY('Edition') AS nvarchar(128)), N'')        AS edition,
       HAS_PERMS_BY_NAME(N'msdb.dbo.sysjobhistory', N'OBJECT', N'SELECT')    AS can_read_history;
