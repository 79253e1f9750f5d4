-- server.sql: one row describing the instance, its clocks and capabilities
SET NOCOUNT ON;
SELECT CAST(SERVERPROPERTY('ServerName') AS nvarchar(128))     AS server_name,
       CAST(@@SERVERNAME AS nvarchar(128))                     AS agent_server_name,
       CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) AS product_version,
       CAST(SERVERPROPERTY('Edition') AS nvarchar(128))        AS edition,
       CAST(SERVERPROPERTY('IsHadrEnabled') AS int)            AS is_hadr_enabled,
       SYSDATETIME()                                           AS server_now,
       SYSUTCDATETIME()                                        AS server_utc_now,
       DATEPART(TZOFFSET, SYSDATETIMEOFFSET())                 AS utc_offset_minutes,
       CASE WHEN EXISTS (SELECT 1 FROM sys.all_columns
                         WHERE object_id = OBJECT_ID('sys.dm_exec_sessions')
                           AND name = 'contained_availability_group_id')
            THEN 1 ELSE 0 END                                  AS has_contained_groups;
