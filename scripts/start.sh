#!/usr/bin/env bash
# 构建并在前台启动网站 http://127.0.0.1:8090/ 及其替代服务；Ctrl-C 全部停止
set -e
source "$(dirname "$0")/services.sh"
build
trap stop_services EXIT
trap 'exit 130' INT TERM
start_services
wait_site
echo "site: http://127.0.0.1:8090/  stand-in: http://127.0.0.1:8091/_received  (Ctrl-C stops)"
wait
