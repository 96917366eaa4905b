#!/usr/bin/env bash
# Builds everything and runs the tests. The tests send their mails to an SMTP server on
# 127.0.0.1:25 (Debian's python3-aiosmtpd, so this needs root), which stores them in a Maildir
# that the tests read; it is started here and stopped at the end.
set -euo pipefail
cd "$(dirname "$0")/.."
work="$(mktemp -d)"
export NEWSLETTER_MAILDIR="$work/mail"
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox "$NEWSLETTER_MAILDIR" &
smtp=$!
trap 'kill $smtp; rm -rf "$work"' EXIT
for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/25) 2>/dev/null && break; sleep 0.2; done
dotnet test tests/CybeTix.Newsletter.Tests.csproj "$@"
