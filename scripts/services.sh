# 构建并启动：替代服务(127.0.0.1:8091)、fastcgi-mono-server4(127.0.0.1:9090)、nginx(127.0.0.1:8090)
# 由 start.sh 与 test.sh 引用
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
SITE=$ROOT/WeChatWeb/src
RUN=$ROOT/run
PIDS=()

build() {
    dotnet build "$ROOT/WeChat.slnx" -nologo -v q
}

start_services() {
    mkdir -p "$RUN"
    setsid python3 "$ROOT/stubs/standin.py" > "$RUN/standin.log" 2>&1 &
    PIDS+=($!)
    setsid fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:9090 > "$RUN/fastcgi.log" 2>&1 &
    PIDS+=($!)
    sed -e "s|@SITE@|$SITE|g" -e "s|@RUN@|$RUN|g" "$ROOT/scripts/nginx.conf" > "$RUN/nginx.conf"
    if [ "$(id -u)" = 0 ]; then sed -i '1i user root;' "$RUN/nginx.conf"; fi
    setsid nginx -c "$RUN/nginx.conf" > "$RUN/nginx.log" 2>&1 &
    PIDS+=($!)
}

stop_services() {
    for pid in "${PIDS[@]}"; do kill -- -"$pid" 2>/dev/null || true; done
    wait 2>/dev/null || true
    PIDS=()
}

# 等网站应答(首个请求启动网站与后台线程)
wait_site() {
    for i in $(seq 1 120); do
        if python3 -c "import urllib.request as u; u.urlopen('http://127.0.0.1:8090/WeChatWeb/SendMessage.ashx', timeout=60)" 2>/dev/null; then return 0; fi
        sleep 1
    done
    echo "site did not answer on 127.0.0.1:8090" >&2
    return 1
}
