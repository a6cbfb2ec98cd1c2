#!/usr/bin/env bash
# Starts DW2WIN.exe under mono with the stand-ins of stubs/: the registry kept in stubs/.run/registry
# (values written when absent), the Task Scheduler stand-in first on PATH, the taldavan licence and
# credentials stand-in on 127.0.0.1 for the duration of the run, and a copy of the stand-in archive
# folder stubs/data/archive in stubs/.run/archive.   Usage: stubs/run.sh [DW2WIN arguments]
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
run="$here/.run"
exe="$here/../src/bin/Debug/net48/DW2WIN.exe"
[ -f "$exe" ] || dotnet build "$here/../src/DW2WIN.csproj" -nologo -v q >&2

mkdir -p "$run/temp"
[ -d "$run/archive" ] || cp -r "$here/data/archive" "$run/archive"
url="file://$run/archive"
export MONO_REGISTRY_PATH="$run/registry" SCHTASKS_ROOT="$run/tasks" TEMP="$run/temp" TMPDIR="$run/temp"
export PATH="$here/bin:$PATH" ASPNETCORE_ENVIRONMENT=Stubs

values="$MONO_REGISTRY_PATH/LocalMachine/software/taldavan/dw2win/values.xml"
if [ ! -f "$values" ]; then
  mkdir -p "$(dirname "$values")"
  cat > "$values" <<EOF
<values>
<value name="CUSTOMER" type="string">demo</value>
<value name="USER" type="string">dwadmin</value>
<value name="PASSWORD" type="string">dw-secret</value>
<value name="ORG" type="string">Demo Org</value>
<value name="URL" type="string">$url</value>
<value name="STARTUPCHOICE" type="string">task</value>
</values>
EOF
fi

port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
cat > "$run/credentials.json" <<EOF
[ { "Customer": "demo", "CustomerPassword": "demo-secret", "User": "dwadmin", "Password": "dw-secret",
    "Url": "$url", "Org": "Demo Org", "TrustedUser": "" } ]
EOF
cat > "$(dirname "$exe")/appsettings.Stubs.json" <<EOF
{
  "LicenseUrl": "http://127.0.0.1:$port",
  "CredentialsUrl": "http://127.0.0.1:$port/api/credentials",
  "Customer": { "demo": { "user": "dwadmin", "password": "dw-secret", "url": "$url", "org": "Demo Org" } }
}
EOF

python3 "$here/taldavan/server.py" "$port" "$run/credentials.json" 2>>"$run/taldavan.log" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 50); do
  python3 -c "import socket; socket.create_connection(('127.0.0.1', $port), 0.2)" 2>/dev/null && break
  sleep 0.1
done

set +e
mono "$exe" "$@"
