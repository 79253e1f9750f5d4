-- database-readable.sql: 1 when the database @name is online, accessible and readable here
SET NOCOUNT ON;
DECLARE @readable int = 0;
IF EXISTS (SELECT 1 FROM sys.databases AS d
           WHERE d.name = @name AND d.state = 0 AND HAS_DBACCESS(d.name) = 1)
BEGIN
    IF HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER STATE') = 1
        SELECT @readable = CASE WHEN d.replica_id IS NULL
                                  OR rs.role_desc = N'PRIMARY'
                                  OR ar.secondary_role_allow_connections_desc = N'ALL'
                                THEN 1 ELSE 0 END
        FROM sys.databases AS d
        LEFT JOIN sys.availability_replicas AS ar ON ar.replica_id = d.replica_id
        LEFT JOIN sys.dm_hadr_availability_replica_states AS rs
               ON rs.replica_id = d.replica_id AND rs.is_local = 1
        WHERE d.name = @name;
    ELSE
        SELECT @readable = CASE WHEN DATABASEPROPERTYEX(@name, 'Updateability') IS NOT NULL
                                THEN 1 ELSE 0 END;
END
SELECT @readable AS is_readable;
