-- schedules.sql: the schedules attached to jobs, as raw agent integers
SELECT js.job_id,
       s.schedule_id,
       s.name,
       s.enabled,
       s.freq_type,
       s.freq_interval,
       s.freq_subday_type,
       s.freq_subday_interval,
       s.freq_relative_interval,
       s.freq_recurrence_factor,
       s.active_start_date,
       s.active_end_date,
       s.active_start_time,
       s.active_end_time,
       js.next_run_date,
       js.next_run_time
FROM msdb.dbo.sysjobschedules AS js
JOIN msdb.dbo.sysschedules AS s ON s.schedule_id = js.schedule_id
ORDER BY js.job_id, s.schedule_id;
