#!/usr/bin/env bash
# Installs what the tests and the program need on a new Debian machine (idempotent):
# Debian packages (SoftHSM2 as the PKCS#11 card, OpenSC's pkcs11-tool, Xvfb for the window) and the
# macOS host tools the Mac platform classes call (stubs/macos/), put at their macOS paths.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

need=()
command -v softhsm2-util >/dev/null || need+=(softhsm2)
command -v pkcs11-tool >/dev/null || need+=(opensc)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"
if [ ${#need[@]} -gt 0 ]; then
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${need[@]}" >/dev/null
fi

# The macOS tools: only where nothing else stands at that path (or our own stand-in does).
put() {
  local src=$1 dest=$2 marker=$3
  if [ ! -e "$dest" ] || grep -q "$marker" "$dest" 2>/dev/null; then
    $sudo mkdir -p "$(dirname "$dest")" && $sudo install -m 755 "$src" "$dest"
  fi
}
put "$here/macos/security" /usr/bin/security GALDALOR_SECURITY_STAND_IN
put "$here/macos/lsregister" \
  /System/Library/Frameworks/CoreServices.framework/Frameworks/LaunchServices.framework/Support/lsregister \
  GALDALOR_LSREGISTER_STAND_IN

# Pkcs11Interop opens "libdl", which glibc 2.34+ ships only as libdl.so.2.
for lib in /usr/lib/*-linux-gnu/libdl.so.2; do
  [ -e "$lib" ] && [ ! -e "${lib%.2}" ] && $sudo ln -s libdl.so.2 "${lib%.2}"
done
true
