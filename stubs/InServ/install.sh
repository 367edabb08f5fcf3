# Stand-in for the storage array ("InServ"), sourced by scripts/install: resets the array's state
# folder $RMSQL_ROOT/array, names it in the registry, and creates base vv sqldata exported at
# $RMSQL_ROOT/SQLData (the SQL Server stand-in's data root), secondary vv sqldata_sec and the Remote
# Copy group rcgroup1 pairing them. A plain folder already at SQLData has its content moved into sqldata.
inserv_state=$RMSQL_ROOT/array
inserv_data=$RMSQL_ROOT/SQLData
chmod +x "${INSTALL_PATH}cli.exe"  # Mono starts a managed .exe found on PATH only when it is executable
inserv_cli() { mono "${INSTALL_PATH}cli.exe" "$@"; }
[ ! -L "$inserv_data" ] || rm -f "$inserv_data"
rm -rf "$inserv_state"
mkdir -p "$inserv_state/vv"
inserv_serial=$(( $(hostname | cksum | cut -d' ' -f1) % 9000000 + 1000000 ))
cat > "$inserv_state/system" <<EOT
Name=$(hostname -s | tr 'a-z' 'A-Z')-INSERV
Model=InServ
Serial=$inserv_serial
ID=$(( inserv_serial % 100000 ))
Version=2.3.1
CapacityMB=$(df -Pm "$inserv_state" | awk 'NR==2 {print $2}')
EOT
reg_set 'SOFTWARE\StandIn\InServ' StatePath string "$inserv_state"
inserv_cli createvv sqldata 10240
if [ -d "$inserv_data" ]; then
    ( shopt -s dotglob nullglob; for f in "$inserv_data"/*; do mv "$f" "$inserv_state/vv/sqldata/"; done )
    rmdir "$inserv_data"
fi
inserv_cli createvlun sqldata "$inserv_data"
inserv_cli createvv sqldata_sec 10240
inserv_cli creatercopygroup rcgroup1
inserv_cli admitrcopyvv sqldata rcgroup1 sqldata_sec
