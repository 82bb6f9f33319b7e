#!/usr/bin/env bash
# Installs and starts the RabbitMQ server when it is missing, then builds everything and runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s rabbitmq-server >/dev/null 2>&1; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q rabbitmq-server
fi
service rabbitmq-server start
rabbitmqctl await_startup
dotnet build example
dotnet test tests
