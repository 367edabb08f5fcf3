@echo off
rem NetBackup runs this when a backup starts (arguments: client, policy, schedule, schedule type);
rem the backup command fills in the bpstart command line below for its virtual copy.
rmsql.exe 2.2.4
