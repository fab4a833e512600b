#!/usr/bin/env bash
# Stand-in for the fax printer driver, a device driver that can't be had here. Like the driver, it
# writes a print job as FXP-<USER>.TIF into the temp folder and then starts PrintDriverHelper.exe.
# Under Mono each C:\gardetec\... path is a plain name in the working folder.
# Usage: stubs/print-driver.sh TIF [working folder, ./run by default]
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
tif="$(realpath "$1")"
mkdir -p "${2:-run}" && cd "${2:-run}"
mkdir -p 'C:\gardetec\temp\'
# config.xml names the fax program stand-in, when there is none yet
[ -f 'C:\gardetec\config.xml' ] || sed "s|<printdriverapp>.*</printdriverapp>|<printdriverapp>$root/stubs/FaxProgram/bin/Debug/net48/FaxProgram.exe</printdriverapp>|" \
  "$root/PrintDriverHelper/config.xml" > 'C:\gardetec\config.xml'
cp "$tif" "C:\\gardetec\\temp\\FXP-$(whoami | tr a-z A-Z).TIF"
mono "$root/PrintDriverHelper/bin/Debug/net48/PrintDriverHelper.exe"
