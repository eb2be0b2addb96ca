#!/usr/bin/env bash
# Starts the service with its stand-ins: the registry stand-in's folder, the data folder, Debian's
# nats-server and the two ACS stand-ins (local and destination), then the program with no argument.
#   bash stubs/start.sh                  the service (Ctrl-C stops all)
#   bash stubs/start.sh sheet FILE       the configuration sheet into FILE, then exit
# Everything lives under $STANDIN_HOME (default ~/.landanix-standin); the database stays there
# between runs. Needs nats-server and openssl (apt-get install nats-server openssl).
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
home=${STANDIN_HOME:-$HOME/.landanix-standin}
local_port=${LOCAL_ACS_PORT:-29443}
destination_port=${DESTINATION_ACS_PORT:-29444}
nats_port=${NATS_PORT:-4222}
mkdir -p "$home"

dotnet build "$repo/stubs/AcsServer/AcsServer.csproj" -nologo -v q >/dev/null
bin="$repo/src/bin/Debug/net10.0"
standin="$repo/stubs/AcsServer/bin/Debug/net10.0/AcsServer.dll"

# The registry: the ACS server's values, and the plug-in's own HTTPS certificate (PFX, no password).
acs="$home/registry/HKEY_LOCAL_MACHINE/Software/Axis Communications/Axis Camera Station Server"
mkdir -p "$acs/Components/Landanix.RecordingReplicator"
printf '%s' local-api-key > "$acs/ExternalApiKey"
printf '%s' "$local_port" > "$acs/ExternalApiPort"
printf '%s' "$home/acs.pem" > "$acs/ExternalApiPublicCertificatePath"
printf '%s' "nats://127.0.0.1:$nats_port" > "$acs/NatsAddress"
if [ ! -f "$home/plugin.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 \
    -keyout "$home/plugin.key" -out "$home/plugin.crt" 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey "$home/plugin.key" -in "$home/plugin.crt" -out "$home/plugin.pfx"
fi
printf '%s' "$home/plugin.pfx" > "$acs/Components/Landanix.RecordingReplicator/CertificatePath"
export REGISTRY_ROOT="$home/registry"

# The data folder (database, logs, keys), named next to the assembly.
mkdir -p "$home/data"
printf '%s\n' "$home/data" > "$bin/ComponentDataPath.txt"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
nats-server -a 127.0.0.1 -p "$nats_port" >"$home/nats.log" 2>&1 & pids+=($!)
dotnet "$standin" --Data "$repo/stubs/AcsServer/local.json" --Output "$home/local" --Certificate "$home/acs.pem" \
  --Nats "nats://127.0.0.1:$nats_port" --urls "https://127.0.0.1:$local_port" >"$home/local.log" 2>&1 & pids+=($!)
dotnet "$standin" --Data "$repo/stubs/AcsServer/destination.json" --Output "$home/destination" --Certificate "$home/destination.pem" \
  --urls "https://127.0.0.1:$destination_port" >"$home/destination.log" 2>&1 & pids+=($!)
for _ in $(seq 50); do [ -s "$home/acs.pem" ] && [ -s "$home/destination.pem" ] && break; sleep 0.2; done
sleep 1

if [ "${1:-}" = sheet ]; then
  RECORDING_REPLICATOR_CONFIG_SHEET_PATH=$(realpath -m "${2:?file}") dotnet "$bin/Landanix.Plugin.dll" GenerateConfigurationSheetContent
else
  cd "$bin" && dotnet Landanix.Plugin.dll
fi
