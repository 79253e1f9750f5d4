-- diag-availability-groups-2022.sql: availability group settings, SQL Server 2022 columns
SELECT ag.name AS ag_name, ag.group_id, ag.is_contained, ag.cluster_type_desc,
       ag.required_synchronized_secondaries_to_commit, ag.sequence_number, ag.is_distributed,
       ag.basic_features, ag.dtc_support, ag.db_failover,
       ag.failure_condition_level, ag.health_check_timeout, ag.automated_backup_preference_desc
FROM sys.availability_groups AS ag;
