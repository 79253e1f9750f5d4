-- diag-availability-groups.sql: availability group settings, columns of every version
SELECT ag.name AS ag_name, ag.group_id,
       ag.failure_condition_level, ag.health_check_timeout, ag.automated_backup_preference_desc
FROM sys.availability_groups AS ag;
