# Sourced by the start scripts, the install and .ci/run: where the installed programs live and the
# environment that both the console and the agent run with.
RMSQL_ROOT=${RMSQL_ROOT:-/var/opt/rmsql}
INSTALL_PATH=$RMSQL_ROOT/VCDBA/SQL/
export RMSQL_ROOT INSTALL_PATH
export MONO_REGISTRY_PATH=$RMSQL_ROOT/registry
export MONO_IOMAP=all
export PROCESSOR_ARCHITECTURE=AMD64
case ":$PATH:" in *":$INSTALL_PATH:"*) ;; *) export PATH=$RMSQL_ROOT/bin:$INSTALL_PATH:$PATH ;; esac
