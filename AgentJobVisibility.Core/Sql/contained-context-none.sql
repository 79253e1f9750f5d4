-- contained-context-none.sql: the contained context on a version that has no contained groups
SELECT CAST(NULL AS uniqueidentifier) AS contained_availability_group_id,
       CAST(NULL AS sysname)          AS ag_name,
       N'this version has no contained availability groups' AS note;
