#!/usr/bin/env bash
# Stand-in for the HornetQ broker: Debian's ActiveMQ with only a STOMP connector on
# 127.0.0.1:61613, non-persistent. Installs it when missing, starts it in the background
# and returns once the port answers; does nothing when the port already answers.
answers() { (exec 3<>/dev/tcp/127.0.0.1/61613) 2>/dev/null; }
answers && exit 0
[ -f /usr/share/activemq/bin/activemq.jar ] || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq activemq >/dev/null; } || exit 1
dir=${TMPDIR:-/tmp}/hornetqissue-broker
mkdir -p "$dir"
nohup java -Dactivemq.home=/usr/share/activemq -Dactivemq.base="$dir" -Dactivemq.conf="$dir" -Dactivemq.data="$dir" \
    -jar /usr/share/activemq/bin/activemq.jar start "broker:(stomp://127.0.0.1:61613)?persistent=false&useJmx=false" >"$dir/broker.log" 2>&1 &
echo $! >"$dir/broker.pid"
for _ in $(seq 120); do answers && exit 0; sleep 1; done
echo "broker did not start; see $dir/broker.log" >&2
exit 1
