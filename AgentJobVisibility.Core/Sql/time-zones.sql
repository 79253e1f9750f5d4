-- time-zones.sql: Windows time zone ids whose current offset is @offset
SELECT tz.name
FROM sys.time_zone_info AS tz
WHERE tz.current_utc_offset = @offset
ORDER BY tz.name;
