#!/usr/bin/env bash
# Builds the solution and runs the tests. The local SMTP server's certificate is made for this run
# and trusted only by the test process, through SSL_CERT_FILE (set after the build, so that the
# package restore keeps the machine's own trust store).
set -euo pipefail
cd "$(dirname "$0")/.."
command -v openssl >/dev/null || { apt-get update -qq && apt-get install -y -qq openssl >/dev/null; }
certs=$(mktemp -d)
trap 'rm -rf "$certs"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -addext subjectAltName=IP:127.0.0.1,DNS:localhost \
  -keyout "$certs/smtp.key" -out "$certs/smtp.pem" 2>/dev/null
dotnet build WebSiteMonitor.sln
SSL_CERT_FILE="$certs/smtp.pem" dotnet test WebSiteMonitor.sln --no-build
