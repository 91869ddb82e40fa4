#!/bin/bash
# Stops the stand-ins started by start.sh: kills each process id in run/pids, waits for it to end
cd "$(dirname "$0")/run" 2>/dev/null && [ -f pids ] || exit 0
for p in $(cat pids); do kill $p 2>/dev/null || true; done
for p in $(cat pids); do
  for i in $(seq 50); do kill -0 $p 2>/dev/null || break; sleep 0.1; done
  kill -0 $p 2>/dev/null && kill -9 $p
done
rm -f pids
