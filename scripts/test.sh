#!/usr/bin/env bash
# 构建，后台启动网站与替代服务，运行测试，停止所启动的进程，以测试结果退出
set -e
source "$(dirname "$0")/services.sh"
build
trap stop_services EXIT
start_services
wait_site
RUNNER=$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')xunit.runner.console/2.9.3/tools/net452/xunit.console.exe
mono "$RUNNER" "$ROOT/tests/WeChat.Tests/bin/Debug/net48/WeChat.Tests.dll" "$@"
