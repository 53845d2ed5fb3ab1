#!/usr/bin/env bash
# Drives the built Launcher.exe under Mono as its users do, over HTTP on the port that it derives.
# Needs a display (run it under xvfb-run); ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
exe=src/bin/Debug/net48/Launcher.exe
web=src/web
hash=$(cat $web/index.html $web/app.js $web/protocol.mjs $web/style.css | sha256sum)
id=$(echo "${hash:0:16}" | tr a-f A-F)
port=$((20000 + 0x${hash:0:4} % 20000))
url=http://localhost:$port
tmp=$(mktemp -d); trap 'kill $pid 2>/dev/null; rm -rf "$tmp"' EXIT
passed=0; failed=0; pid=

check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1"; fi; }

# Sends a raw request and prints the whole reply; the server closes the connection.
raw() { exec 3<>/dev/tcp/127.0.0.1/$port; printf "$1" >&3; timeout 10 cat <&3; exec 3<&-; }

# Starts the launcher with Chrome looked up under $1; start also waits up to 30 s for its port.
launch() { XDG_DATA_HOME=$1 mono $exe "${@:2}" > "$tmp/out" 2>&1 & pid=$!; }
start() {
  launch "$@"
  for _ in $(seq 60); do curl -s -o /dev/null $url/ && return 0; sleep 0.5; done; return 1
}
stop() { kill $pid; wait $pid 2>/dev/null; }

# A Chrome of the test's own, where the code looks for it, that records how it is started.
chrome=$tmp/chrome/Google/Chrome/Application
mkdir -p $chrome && printf '#!/bin/sh\necho "$@" >> %s/calls\n' "$tmp" > $chrome/chrome.exe && chmod +x $chrome/chrome.exe

# Serving
check "server-only starts the server on the derived port" "start $tmp/chrome --server-only"
for f in index.html:text/html app.js:text/javascript protocol.mjs:text/javascript style.css:text/css; do
  curl -s -D $tmp/head -o $tmp/body $url/${f%%:*}
  check "${f%%:*} served with its type and the build id" \
    "cmp -s $tmp/body $web/${f%%:*} && grep -q 'Content-Type: ${f#*:}; charset=utf-8' $tmp/head && grep -q -- '-Build: $id' $tmp/head"
done
check "/ is index.html" "curl -s $url/ | cmp -s - $web/index.html"
check "a query string is ignored" "curl -s '$url/app.js?v=2' | cmp -s - $web/app.js"
raw 'HEAD /style.css HTTP/1.1\r\n\r\n' > $tmp/reply
check "HEAD gives the full Content-Length and no body" \
  "grep -q 'Content-Length: $(wc -c < $web/style.css)'$'\r' $tmp/reply && tail -c 4 $tmp/reply | cmp -s - <(printf '\r\n\r\n')"
check "server-only starts no Chrome" "[ ! -e $tmp/calls ]"

# Refusals
check "405 for another method" "[ \$(curl -s -o /dev/null -w '%{http_code}' -X POST $url/) = 405 ]"
check "404 for another path" "[ \$(curl -s -o /dev/null -w '%{http_code}' $url/web.app.js) = 404 ]"
check "no reply to headers that never end" "[ -z \"\$(raw 'GET / HTTP/1.1\r\nHost: a\r\n')\" ]"
check "the terminator CR CR LF CR LF is accepted" "[[ \$(raw 'GET /app.js HTTP/1.1\r\r\n\r\n') == 'HTTP/1.1 200 OK'* ]]"
stop

# The start
start $tmp/chrome; sleep 1
check "a plain start opens Chrome at the server" "grep -qx -- '--app=$url/' $tmp/calls"
stop
launch $tmp/none; sleep 5
check "with no Chrome no server starts" "! curl -s -o /dev/null $url/ && kill -0 $pid"
stop

echo "$passed passed, $failed failed"
[ $failed = 0 ]
