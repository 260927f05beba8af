#!/usr/bin/env bash
# Stands in for the Linux boxes the jig reaches by SSH/SFTP (Raspberry Pi, SFTP sound player,
# NG printer, LSI diag upload): Debian's openssh-server on 127.0.0.1, at the port factoryIni.json
# gives. Users as the code names them: "pi" with the code's password value (password login) and
# the factoryIni/Settings account "jig" with a key (copied to <dir>/Cert/id_rsa for each dir given).
# Starts sshd only if nothing listens on the port yet. Needs root (sudo is used otherwise).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
ini="$here/../../002_LanteVo/data/config/factoryIni.json"
port=$(sed -n '/"raspberryPi"/,/}/s/.*"port": *\([0-9]*\).*/\1/p' "$ini")
state=/tmp/lantevo-sshd
SUDO=""; [ "$(id -u)" -eq 0 ] || SUDO="sudo"
$SUDO mkdir -p "$state" /run/sshd
$SUDO chmod 755 "$state"
id pi >/dev/null 2>&1 || $SUDO useradd -m -s /bin/bash pi
echo 'pi:<password>' | $SUDO chpasswd
# A locked account ("!") refuses key logins too when PAM is off: "*" only has no password.
id jig >/dev/null 2>&1 || $SUDO useradd -m -p "*" -s /bin/bash jig
[ -f "$state/id_rsa" ] || $SUDO ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -f "$state/id_rsa"
[ -f "$state/host_key" ] || $SUDO ssh-keygen -q -t rsa -b 2048 -N '' -f "$state/host_key"
$SUDO install -d -o jig -g jig -m 700 ~jig/.ssh
# The sound player's folder (factoryIni soundPlayer.targetPath).
$SUDO install -d -o jig -g jig "$(sed -n '/"soundPlayer"/,/}/s/.*"targetPath": *"\([^"]*\)".*/\1/p' "$ini")"
$SUDO install -o jig -g jig -m 600 "$state/id_rsa.pub" ~jig/.ssh/authorized_keys
# The Pi's own tools as the jig calls them: sudo (runs the command), the NIC eFuse writer
# rtunicpg (/efuse /barmac <mac> stores the MAC, /efuse /show prints it as aa:bb:..), lsusb
# (lists the USB-Ethernet adapter the box holds: ~/.usbether, Realtek by default).
$SUDO install -d -o pi -g pi ~pi/bin ~pi/rtunicpg
printf '#!/bin/sh\nexec "$@"\n' | $SUDO tee ~pi/bin/sudo >/dev/null
$SUDO tee ~pi/rtunicpg/rtunicpg-arm-cortex >/dev/null <<'TOOL'
#!/bin/sh
case "$1 $2" in
"/efuse /barmac") echo "$3" | grep -Eq '^[0-9A-Fa-f]{12}$' || { echo "barmac write NG: $3"; exit 1; }
    echo "$3" > "$HOME/.efuse_mac"; echo "barmac write OK";;
"/efuse /show") sed 's/../&:/g; s/:$//' "$HOME/.efuse_mac";;
*) echo "usage: $0 /efuse /barmac <mac> | /efuse /show"; exit 1;;
esac
TOOL
$SUDO tee ~pi/bin/lsusb >/dev/null <<'TOOL'
#!/bin/sh
echo "Bus 001 Device 001: ID 1d6b:0002 Linux Foundation 2.0 root hub"
echo "Bus 001 Device 002: ID $(cat "$HOME/.usbether" 2>/dev/null || echo 0bda:8153) USB-Ethernet adapter"
TOOL
$SUDO chown pi:pi ~pi/bin/* ~pi/rtunicpg/*
$SUDO chmod 755 ~pi/bin/* ~pi/rtunicpg/*
$SUDO tee "$state/sshd_config" >/dev/null <<CONF
ListenAddress 127.0.0.1
Port $port
HostKey $state/host_key
PidFile $state/sshd.pid
UsePAM no
PasswordAuthentication yes
PubkeyAuthentication yes
# SSH.NET 2020 signs RSA keys with ssh-rsa (SHA-1) only.
PubkeyAcceptedAlgorithms +ssh-rsa
HostKeyAlgorithms +ssh-rsa
Subsystem sftp internal-sftp
CONF
for dir in "$@"; do
    mkdir -p "$dir/Cert"
    $SUDO cat "$state/id_rsa" > "$dir/Cert/id_rsa"; chmod 600 "$dir/Cert/id_rsa"
done
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
    $SUDO /usr/sbin/sshd -f "$state/sshd_config"
fi
