#!/bin/bash
# OpenVPN auth-user-pass-verify (via-file) stand-in: accepts username + PIN followed by a current TOTP code
. "$(dirname "$0")/account.env"
{ read -r user; read -r pass; } < "$1"
[ "$user" = "$VPN_USERNAME" ] || exit 1
for code in $(oathtool --totp -b -N "now - 30 seconds" -w 2 "$VPN_TOTP_SECRET"); do
  [ "$pass" = "$VPN_PIN$code" ] && exit 0
done
exit 1
