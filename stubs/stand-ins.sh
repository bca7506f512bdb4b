#!/usr/bin/env bash
# Starts the stand-ins when they are not already running, sets their settings for COMMAND only,
# and runs it; the stand-ins keep running, so later commands see the same cloud.
#   stubs/stand-ins.sh COMMAND...    run COMMAND against the stand-ins
#   stubs/stand-ins.sh stop          end the stand-ins
# AWS: moto's proxy (stubs/aws/moto_proxy.py) on 127.0.0.1:${MOTO_PROXY_PORT:-5005}; COMMAND gets
# HTTPS_PROXY, AWS_CA_BUNDLE (the proxy's CA) and AWS_REGION=us-east-1.
# Azure: the AzureRM script modules in stubs/AzureRM, first on PSModulePath; their state is
# AZURERM_STATE, a copy of stubs/AzureRM/cloud.json made when the stand-ins start.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run="$here/.run"
port=${MOTO_PROXY_PORT:-5005}
mkdir -p "$run"

if [ "${1:-}" = stop ]; then
  if [ -f "$run/aws.pid" ]; then kill "$(cat "$run/aws.pid")" 2>/dev/null || true; fi
  rm -f "$run/aws.pid" "$run/azurerm-state.json" "$run/azurerm-state.json.lock"
  exit 0
fi
[ $# -gt 0 ] || { echo "usage: stubs/stand-ins.sh COMMAND... | stop" >&2; exit 2; }

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! listening; then
  python3 "$here/aws/moto_proxy.py" -p "$port" > "$run/aws.log" 2>&1 &
  echo $! > "$run/aws.pid"
  for _ in $(seq 100); do listening && break; sleep 0.2; done
  listening || { echo "the AWS stand-in did not start; see $run/aws.log" >&2; exit 1; }
fi
[ -f "$run/azurerm-state.json" ] || cp "$here/AzureRM/cloud.json" "$run/azurerm-state.json"
ca=$(python3 -c 'import importlib.util, os; print(os.path.join(os.path.dirname(importlib.util.find_spec("moto").origin), "moto_proxy", "ca.crt"))')

HTTPS_PROXY="http://127.0.0.1:$port" AWS_CA_BUNDLE="$ca" AWS_REGION=us-east-1 \
  PSModulePath="$here/AzureRM${PSModulePath:+:$PSModulePath}" AZURERM_STATE="$run/azurerm-state.json" exec "$@"
