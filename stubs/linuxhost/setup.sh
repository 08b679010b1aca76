#!/bin/bash
# Stand-in for a remote Linux host reached over SSH: Debian's openssh-server on this machine and one
# plain account (never root) whose ifconfig, shutdown and uname are the small scripts in commands/ beside
# this file, found first on its PATH for SSH commands. The host's state (address, mask, MAC, up or
# down) is the file host.state in that account's home.
# Usage (as root): setup.sh [user] [password] [ip] [mask] [mac]
set -e
user=${1:-${UPS_TEST_SSH_USER:-upstest}}
password=${2:-${UPS_TEST_SSH_PASSWORD:-upstest-pw}}
here=$(cd "$(dirname "$0")" && pwd)

id "$user" >/dev/null 2>&1 || useradd --create-home --shell /bin/bash "$user"
echo "$user:$password" | chpasswd
home=$(getent passwd "$user" | cut -d: -f6)
install -d -o root -g root -m 755 "$home/hostbin"
install -o root -g root -m 755 "$here"/commands/* "$home/hostbin/"
cat > "$home/host.state" <<STATE
ip=${3:-127.0.0.1}
mask=${4:-255.255.255.255}
mac=${5:-52:54:00:12:34:56}
up=1
STATE
chown "$user" "$home/host.state"

# the account's SSH commands find the stand-in's scripts first
conf=/etc/ssh/sshd_config.d/linuxhost-standin.conf
printf 'Match User %s\n    SetEnv PATH=%s/hostbin:/usr/bin:/bin\n' "$user" "$home" > "$conf"
[ -f /etc/ssh/ssh_host_ed25519_key ] || ssh-keygen -A
mkdir -p /run/sshd
if pid=$(pgrep -xo sshd); then kill -HUP "$pid"; else /usr/sbin/sshd; fi
