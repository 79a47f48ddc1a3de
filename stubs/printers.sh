#!/bin/sh
# Stand-in for the kiosk's Windows printers: CUPS raw queues "Customer" and "Cashier" whose jobs land as files in
# /var/spool/kiosk-printers/<queue>/ (see cups/kioskfile). Idempotent; needs root.
set -e
here=$(cd "$(dirname "$0")" && pwd)
spool=/var/spool/kiosk-printers
[ "$(id -u)" = 0 ] || { echo "printers.sh: run as root" >&2; exit 1; }

missing=
for p in cups cups-client cups-bsd libgdiplus ghostscript; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q 'ok installed' || missing="$missing $p"
done
if [ -n "$missing" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -q
    apt-get install -y -q --no-install-recommends $missing
fi

# Backend 0755 root-owned: cupsd runs it as its unprivileged user (lp), which owns the spool folders.
install -m 0755 -o root -g root "$here/cups/kioskfile" /usr/lib/cups/backend/kioskfile
user=$(sed -n 's/^User[[:space:]]\{1,\}//p' /etc/cups/cups-files.conf 2>/dev/null | tail -n1)
user=${user:-lp}

running() { LC_ALL=C lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; }
# No systemd here: start cupsd (it daemonizes) unless one is up or still starting.
i=0
until running; do
    pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
    i=$((i + 1)); [ $i -le 50 ] || { echo "printers.sh: cupsd did not start" >&2; exit 1; }
    sleep 0.2
done

for q in Customer Cashier; do
    install -d -m 0755 -o "$user" "$spool" "$spool/$q"
    lpadmin -p "$q" -v "kioskfile:$spool/$q" -D "Kiosk $q receipt printer" -E
    cupsenable "$q"
    cupsaccept "$q"
done
lpstat -p Customer,Cashier
