#!/usr/bin/env bash
# Installs what the tests and the program need on a new Debian machine (idempotent):
# Debian packages (SoftHSM2 as the PKCS#11 card, OpenSC's pkcs11-tool, Xvfb for the window).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

need=()
command -v softhsm2-util >/dev/null || need+=(softhsm2)
command -v pkcs11-tool >/dev/null || need+=(opensc)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
if [ ${#need[@]} -gt 0 ]; then
  sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${need[@]}" >/dev/null
fi
