#!/usr/bin/env bash
# Starts the host example standing in for nopCommerce together with the Opayo gateway stand-in, both on loopback:
# builds the solution, runs both, prints the pages' addresses and stops both on Ctrl-C.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build OpayoPlugin.sln -nologo -v q
run=$(mktemp -d)
(cd stubs/OpayoGateway && exec dotnet bin/Debug/net10.0/OpayoGateway.dll --urls https://127.0.0.1:5443 --CertFile "$run/gateway.pem") &
gateway=$!
(cd stubs/Host && ASPNETCORE_ENVIRONMENT=Development exec dotnet bin/Debug/net10.0/Host.dll --urls http://127.0.0.1:5080 --Gateway:CertFile "$run/gateway.pem") &
host=$!
trap 'kill $gateway $host 2>/dev/null || true; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
for _ in $(seq 60); do curl -fs -o /dev/null http://127.0.0.1:5080/ && break; sleep 1; done
cat <<TEXT

Gateway stand-in: https://127.0.0.1:5443 (self-signed: open https://127.0.0.1:5443/api/v1/js/sagepay.js once in the browser and accept it)
Host example:     http://127.0.0.1:5080/
  Checkout:         http://127.0.0.1:5080/Home/Checkout
  Order details:    http://127.0.0.1:5080/orderdetails/{orderId}
  Admin orders:     http://127.0.0.1:5080/Admin/Order/List   (order page: /Admin/Order/Edit/{id})
  Admin configure:  http://127.0.0.1:5080/Admin/OpayoPaymentSettings/Configure
  System warnings:  http://127.0.0.1:5080/Home/SystemWarnings
  Scheduled tasks:  http://127.0.0.1:5080/Home/Tasks
  Log:              http://127.0.0.1:5080/Home/Log
Ctrl-C stops both.
TEXT
wait -n
