#!/bin/bash
# Stand-in for the Windows service control manager's part of a run here (this machine has none):
# records the logon account the service was configured with, as `iPrntRendCmd -c` does on Windows,
# then starts the rendering service under mono-service.
# Usage: start-service.sh [account (default .\<current user>)] [workdir (default ./run)] [service exe]
# Stop it with: kill $(cat <workdir>/iPrntRendSrv.lock)
set -e
ROOT=$(cd "$(dirname "$0")/../.." && pwd)
ACCOUNT=${1:-".\\$(id -un)"}
WORKDIR=$(mkdir -p "${2:-./run}" && cd "${2:-./run}" && pwd)
EXE=$(realpath "${3:-$ROOT/iPrint_Rendering_Service/bin/Debug/net48/iPrintRenderingService.exe}")

# Mono keeps HKLM as files: one folder per key (names in lower case), values in values.xml.
KEY="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/system/currentcontrolset/services/iprntrendsrv"
mkdir -p "$KEY"
ACCOUNT=${ACCOUNT//&/&amp;}; ACCOUNT=${ACCOUNT//</&lt;}; ACCOUNT=${ACCOUNT//>/&gt;}
printf '<values>\n<value name="ObjectName"\ntype="string">%s</value>\n</values>\n' "$ACCOUNT" > "$KEY/values.xml"

exec mono-service -l:"$WORKDIR/iPrntRendSrv.lock" -d:"$WORKDIR" "$EXE"
