#!/usr/bin/env bash
# Starts the delivery servers that the tests use, on 127.0.0.1 only, for the account minobex-test:
# sshd (SFTP, password and public-key login) on port 2222, vsftpd (plain FTP and explicit FTPS) on
# port 2121. Keys, certificate and configuration go to $MINOBEX_TEST_SERVERS. Needs root.
set -euo pipefail
dir=${MINOBEX_TEST_SERVERS:-/tmp/minobex-test-servers}
user=minobex-test
mkdir -p "$dir" /run/sshd /var/run/vsftpd/empty

id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:Test-Passw0rd" | chpasswd
home=$(getent passwd "$user" | cut -d: -f6)
mkdir -p "$home/upload" "$home/.ssh"

[ -f "$dir/id_ed25519" ] || ssh-keygen -q -t ed25519 -N key-passphrase -f "$dir/id_ed25519"
cp "$dir/id_ed25519.pub" "$home/.ssh/authorized_keys"
chown -R "$user:" "$home"
[ -f "$dir/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/ssh_host_ed25519_key"

if [ ! -f "$dir/ftps.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1/O=minobex-test $(date +%s)" \
        -addext subjectAltName=IP:127.0.0.1 -keyout "$dir/ftps.key" -out "$dir/ftps.pem" 2>/dev/null
fi
# Mono trusts the FTPS certificate through its own store. cert-sync drops a new certificate whose
# subject matches one it removes, hence a subject of its own for each certificate.
cat /etc/ssl/certs/ca-certificates.crt "$dir/ftps.pem" > "$dir/bundle.pem"
cert-sync --quiet "$dir/bundle.pem"

cat > "$dir/sshd_config" <<CONF
Port 2222
ListenAddress 127.0.0.1
HostKey $dir/ssh_host_ed25519_key
PidFile $dir/sshd.pid
UsePAM no
PasswordAuthentication yes
PubkeyAuthentication yes
AuthenticationMethods any
Subsystem sftp internal-sftp
CONF

cat > "$dir/vsftpd.conf" <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=2121
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=30000
pasv_max_port=30100
ssl_enable=YES
allow_anon_ssl=NO
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
rsa_cert_file=$dir/ftps.pem
rsa_private_key_file=$dir/ftps.key
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
CONF

pkill -f "sshd -f $dir/sshd_config" || true
pkill -f "vsftpd $dir/vsftpd.conf" || true
sleep 1
/usr/sbin/sshd -f "$dir/sshd_config"
/usr/sbin/vsftpd "$dir/vsftpd.conf"
