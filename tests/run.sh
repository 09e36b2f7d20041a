#!/usr/bin/env bash
# The test command: installs what the parts and their tests need, starts PostgreSQL with the SQL
# Server stand-in and CUPS with its PDF printer, then builds and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."

export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-devel libgdiplus fonts-dejavu-core xvfb xauth xdotool imagemagick tesseract-ocr \
  unixodbc libsqliteodbc postgresql cups printer-driver-cups-pdf poppler-utils >/dev/null

bash stubs/SqlServer/start.sh

pgrep -x cupsd >/dev/null || cupsd
for _ in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
lpadmin -d PDF

set +e
xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests/Program.Tests 2>&1 | tee /tmp/program-tests.log
status=${PIPESTATUS[0]}
set -e
# The closing line: N passed, N failed.
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' /tmp/program-tests.log | tail -1
exit "$status"
