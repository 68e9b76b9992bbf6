#!/usr/bin/env bash
# Starts Debian's ActiveMQ broker with stubs/activemq.xml in the background and waits for its
# STOMP port. Usage: stubs/broker.sh [start|stop]
set -e
base=${ACTIVEMQ_BASE:-/tmp/fentezo-broker}
if [ "$1" = stop ]; then
  [ -f "$base/pid" ] || exit 0
  pid=$(cat "$base/pid")
  kill "$pid" 2>/dev/null || true
  # Wait until the broker has ended and released its ports, so a start right after binds them.
  while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
  rm -f "$base/pid"
  exit 0
fi
mkdir -p "$base"
(exec 3<>/dev/tcp/127.0.0.1/8406) 2>/dev/null && exit 0
nohup java -Dactivemq.home=/usr/share/activemq -Dactivemq.base="$base" -jar /usr/share/activemq/bin/activemq.jar \
  start "xbean:file:$(cd "$(dirname "$0")" && pwd)/activemq.xml" > "$base/broker.log" 2>&1 &
echo $! > "$base/pid"
for i in $(seq 60); do
  (exec 3<>/dev/tcp/127.0.0.1/8406) 2>/dev/null && exit 0
  sleep 1
done
cat "$base/broker.log"
exit 1
