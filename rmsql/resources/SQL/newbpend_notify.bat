@echo off
rem NetBackup runs this when a backup ends (arguments: client, policy, schedule, schedule type,
rem status); the backup command fills in the postbackup command line below, which gets the status (%5).
rmsql.exe postbackup -r %5
