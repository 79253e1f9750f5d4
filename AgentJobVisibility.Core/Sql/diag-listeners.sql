-- diag-listeners.sql: availability group listeners and their addresses
SELECT ag.name AS ag_name, l.dns_name AS listener_name, l.port, l.is_conformant,
       ip.ip_address AS ip_address, ip.state_desc
FROM sys.availability_group_listeners AS l
JOIN sys.availability_groups AS ag ON ag.group_id = l.group_id
LEFT JOIN sys.availability_group_listener_ip_addresses AS ip ON ip.listener_id = l.listener_id
ORDER BY ag.name, l.dns_name;
