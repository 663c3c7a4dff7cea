#!/bin/sh
# Stand-in for the receipt/page printer device: sets up CUPS queues whose jobs land as
# files in a folder, plus the winspool.Drv stand-in (libwinspool.so) for raw ESC/POS.
# Run as root; safe to run again.
#   POS80  thermal receipt printer, raw queue (ESC/POS bytes land unchanged); the default printer
#   PDF    A4 page printer taking PostScript (what PrintDocument sends under Mono)
# Jobs land as $TELSABEX_PRINT_DIR/<queue>-<job id>.prn (default folder /tmp/telsabex-prints).
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${TELSABEX_PRINT_DIR:-/tmp/telsabex-prints}

[ "$(id -u)" = 0 ] || { echo "setup.sh: run as root" >&2; exit 1; }

# ── Packages (wait for another apt/dpkg run instead of failing) ──
missing=
for p in cups cups-client cups-bsd gcc libc6-dev; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q 'ok installed' || missing="$missing $p"
done
if [ -n "$missing" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get -o DPkg::Lock::Timeout=900 update -qq
    apt-get -o DPkg::Lock::Timeout=900 install -y -qq --no-install-recommends $missing
fi

# ── Spool backend and job folder ──
install -m 700 -o root -g root "$here/spool" /usr/lib/cups/backend/spool
mkdir -p "$dir"
chmod 777 "$dir"

# ── cupsd (no systemd here: start it by hand) ──
running() { lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; }
if ! running; then
    mkdir -p /run/cups
    cupsd
    i=0
    until running; do
        i=$((i + 1)); [ $i -le 50 ] || { echo "setup.sh: cupsd did not start" >&2; exit 1; }
        sleep 0.2
    done
fi

# ── Queues ──
lpadmin -p POS80 -D "Thermal receipt printer 80 mm (stand-in)" -v "spool:$dir" -m raw -E
lpadmin -p PDF -D "A4 page printer (stand-in)" -v "spool:$dir" -m drv:///sample.drv/generic.ppd -o PageSize=A4 -E
cupsenable POS80 PDF
cupsaccept POS80 PDF
lpadmin -d POS80

# ── winspool.Drv stand-in ──
gcc -shared -fPIC -O2 -Wall -Wl,-soname,libwinspool.so -o /usr/local/lib/libwinspool.so "$here/winspool.c" -lpthread
ldconfig

echo "printers: POS80 (raw receipt, default), PDF (A4 PostScript); jobs land in $dir"
