#!/usr/bin/env bash
# Starts the stand-in courier service on 127.0.0.1:5080 and the stand-in POS host with the plug-in,
# with the given config file (default: stubs/FrontHost/local.config); stops the service when the host ends.
cd "$(dirname "$0")/.." || exit 2
config=$(realpath "${1:-stubs/FrontHost/local.config}")
for project in stubs/FrontHost/FrontHost.csproj stubs/CourierService/CourierService.csproj; do
  out=$(dotnet build "$project" 2>&1) || { echo "$out"; exit 2; }
done
dotnet stubs/CourierService/bin/Debug/net10.0/CourierService.dll 5080 local-token &
service=$!
trap 'kill $service 2>/dev/null' EXIT
for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/5080) 2>/dev/null && break; sleep 0.2; done
dotnet stubs/FrontHost/bin/Debug/net10.0/FrontHost.dll "$config"
