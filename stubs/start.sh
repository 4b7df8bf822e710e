#!/usr/bin/env bash
# Tries the agent here: builds the stand-in exam server (stubs/ProctorServer, not the real exam
# server) and the agent (Proctor.Agent), starts the stand-in on https://127.0.0.1:PORT, and
# starts the agent against it the way users start it (the guardian role, without --agent). The
# stand-in is stopped once the agent has ended.
#
#   stubs/start.sh                 port 5443
#   PORT=6443 stubs/start.sh       another port
#
# The stand-in's output goes to stubs/run/server.log; the agent's log (--log-file) to
# ~/.local/share/ProctorAgent/agent.log. Sign in as a1234567 / exam (see ProctorServer/data/).
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(dirname "$here")"
port="${PORT:-5443}"
home="https://127.0.0.1:$port"

# The agent is a desktop program, so it needs a display.
if [ -z "${DISPLAY:-}" ]; then
  if command -v xvfb-run >/dev/null 2>&1; then
    echo "No DISPLAY: running under xvfb-run."
    exec xvfb-run -a "$0" "$@"
  fi
  echo "No DISPLAY and no xvfb-run. Run this in a desktop session, or install the Debian package xvfb (apt-get install xvfb)." >&2
  exit 1
fi

echo "Building the stand-in exam server and the agent..."
dotnet build "$here/ProctorServer/ProctorServer.csproj" -nologo -v quiet
dotnet build "$root/Proctor.Agent/Proctor.Agent.csproj" -nologo -v quiet

server_dll="$here/ProctorServer/bin/Debug/net10.0/ProctorServer.dll"
server_run="$here/ProctorServer/run"
agent="$root/Proctor.Agent/bin/Debug/net10.0/Proctor.Agent"
mkdir -p "$here/run/volume"

if curl -sk -o /dev/null "$home/auth/rooms"; then
  echo "Something already answers on $home; stop it first, or choose another PORT." >&2
  exit 1
fi

echo "Starting the stand-in exam server on $home/ (log: $here/run/server.log)..."
dotnet "$server_dll" --port "$port" >"$here/run/server.log" 2>&1 &
server=$!
stop_server() {
  if kill -0 "$server" 2>/dev/null; then
    echo "Stopping the stand-in exam server."
    kill "$server" 2>/dev/null || true
    wait "$server" 2>/dev/null || true
  fi
}
trap stop_server EXIT

for _ in $(seq 1 120); do
  if ! kill -0 "$server" 2>/dev/null; then
    echo "The stand-in exam server did not start:" >&2
    cat "$here/run/server.log" >&2
    exit 1
  fi
  if curl -skf -o /dev/null "$home/auth/rooms"; then
    break
  fi
  sleep 0.5
done
curl -skf -o /dev/null "$home/auth/rooms" || { echo "The stand-in exam server does not answer on $home." >&2; exit 1; }

# The agent trusts the stand-in's self-signed certificate through SSL_CERT_FILE, for its process only.
key="$(tr -d '[:space:]' <"$server_run/config-key.txt")"
bundle="$here/run/ca-bundle.pem"
: >"$bundle"
if [ -f /etc/ssl/certs/ca-certificates.crt ]; then
  cat /etc/ssl/certs/ca-certificates.crt >>"$bundle"
fi
cat "$server_run/cert.pem" >>"$bundle"

echo "Starting the agent (sign in as a1234567 / exam)..."
set +e
SSL_CERT_FILE="$bundle" "$agent" \
  --server "$home" \
  --config-key "$key" \
  --bundle "$home/bundle/" \
  --tool-volume "$here/run/volume" \
  --log-file
status=$?
set -e

# A restart hands over to a new guardian and agent of the same build: wait for those as well.
agent_running() {
  local proc
  for proc in /proc/[0-9]*; do
    if [ "$(readlink "$proc/exe" 2>/dev/null)" = "$agent" ]; then
      return 0
    fi
  done
  return 1
}
while agent_running; do
  sleep 2
done

echo "The agent has ended (status $status)."
exit "$status"
