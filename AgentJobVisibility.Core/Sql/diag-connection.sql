-- diag-connection.sql: how this session is connected
SELECT CAST(CONNECTIONPROPERTY('net_transport') AS nvarchar(40))          AS net_transport,
       CAST(CONNECTIONPROPERTY('protocol_type') AS nvarchar(40))          AS protocol_type,
       CAST(CONNECTIONPROPERTY('auth_scheme') AS nvarchar(40))            AS auth_scheme,
       CAST(CONNECTIONPROPERTY('local_tcp_port') AS int)                  AS local_tcp_port,
       CAST(CONNECTIONPROPERTY('physical_net_transport') AS nvarchar(40)) AS physical_net_transport,
       CAST(CONNECTIONPROPERTY('local_net_address') AS nvarchar(48))      AS local_net_address,
       CAST(CONNECTIONPROPERTY('client_net_address') AS nvarchar(48))     AS client_net_address,
       (SELECT c.encrypt_option FROM sys.dm_exec_connections AS c
        WHERE c.session_id = @@SPID AND c.parent_connection_id IS NULL)  AS encrypt_option,
       HOST_NAME()                                                        AS client_machine_name,
       APP_NAME()                                                         AS application;
