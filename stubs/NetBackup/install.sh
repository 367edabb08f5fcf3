# Sourced by scripts/install (reg_set, $RMSQL_ROOT, $INSTALL_PATH at hand): lays out the NetBackup stand-in
# afresh, as NetBackup's installer and its administrator would. INSTALLDIR=$RMSQL_ROOT/Veritas/ holds the
# tools (the one stand-in program under each tool's name) and db/; this host is the master server; one
# policy "rmsql" with a schedule "full".
nbu=$RMSQL_ROOT/Veritas/
rm -rf "$nbu"
mkdir -p "${nbu}NetBackup/bin/admincmd" "${nbu}NetBackup/db/images" "${nbu}NetBackup/db/class/rmsql/schedule/full"
for t in bin/bpbackup bin/bprestore bin/bplist bin/bpclntcmd bin/admincmd/bpplsched bin/admincmd/bpimagelist bin/admincmd/bpexpdate; do
    cp -f "${INSTALL_PATH}bpbackup.exe" "${nbu}NetBackup/$t.exe"
done
# Mono finds a program on PATH only when it is marked executable (bpbackup.exe is found there).
chmod +x "${INSTALL_PATH}bpbackup.exe" "${nbu}"NetBackup/bin/*.exe "${nbu}"NetBackup/bin/admincmd/*.exe
printf 'Policy Type: MS-Windows\nActive: yes\n' > "${nbu}NetBackup/db/class/rmsql/info"
printf 'Type: FULL (0)\nRetention Level: 1 (2 weeks)\n' > "${nbu}NetBackup/db/class/rmsql/schedule/full/info"
nbukey='SOFTWARE\VERITAS\NetBackup\CurrentVersion'
reg_set "$nbukey" INSTALLDIR string "$nbu"
reg_set "$nbukey" 'Install Type' string 'NetBackup Master Server'
reg_set "$nbukey\\Config" Server string "$(hostname | tr a-z A-Z)"
