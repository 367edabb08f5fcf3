# SQL Server stand-in (sourced by scripts/install): SQL Server's data root setting and a fresh default
# instance MSSQLSERVER with the system databases of a new server, one folder each with a small data
# and log file. The data root may be a symlink to an array volume (the array stand-in exports its
# vv there): its content is reset, the link itself is kept.
sqlroot=$RMSQL_ROOT/SQLData/
reg_set 'SOFTWARE\Microsoft\MSSQLServer\Setup' SQLDataRoot string "$sqlroot"
reg_set 'SOFTWARE\Microsoft\MSSQLServer\Setup' Version string "15.0.2000.5"
reg_set 'SOFTWARE\Microsoft\MSSQLServer\Setup' Edition string "Developer Edition (64-bit)"
mkdir -p "$sqlroot"
find -H "$sqlroot" -mindepth 1 -maxdepth 1 -exec rm -rf {} +
for db in master model msdb tempdb; do
    mkdir -p "${sqlroot}MSSQLSERVER/$db"
    printf 'MSSQLSERVER %s data\n' "$db" > "${sqlroot}MSSQLSERVER/$db/$db.mdf"
    printf 'MSSQLSERVER %s log\n' "$db" > "${sqlroot}MSSQLSERVER/$db/${db}_log.ldf"
    truncate -s 64K "${sqlroot}MSSQLSERVER/$db/$db.mdf" "${sqlroot}MSSQLSERVER/$db/${db}_log.ldf"
done
