#!/usr/bin/env bash
# Plain stand-in for the embedded unit (a device, not rebuilt here): a TFTP server on
# 127.0.0.1:69 (Debian's tftpd-hpa) and an FTP server on 127.0.0.1:21 (Debian's python3-pyftpdlib,
# user admin, password secret), both storing into one folder. Runs CMD with DEVICE_DIR set to that
# folder (a temp folder, removed afterwards, unless DEVICE_DIR is given), then stops both and exits
# with CMD's code.
# Usage: stubs/device.sh CMD...   (as root: ports 21 and 69)
set -u
if [ -z "${DEVICE_DIR:-}" ]; then
    DEVICE_DIR=$(mktemp -d)
    trap 'rm -rf "$DEVICE_DIR"' EXIT
fi
export DEVICE_DIR
chmod 777 "$DEVICE_DIR"
in.tftpd --foreground --address 127.0.0.1:69 --create --secure --user tftp "$DEVICE_DIR" &
tftp_pid=$!
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 21 -w -u admin -P secret -d "$DEVICE_DIR" >/dev/null 2>&1 &
ftp_pid=$!
for _ in $(seq 50); do
    ss -Hltn 'sport = :21' | grep -q . && ss -Hlun 'sport = :69' | grep -q . && break
    sleep 0.1
done
"$@"
rc=$?
kill $tftp_pid $ftp_pid 2>/dev/null
wait 2>/dev/null
exit $rc
