#!/bin/sh
# Copies the stand-in install (stubs/install) to a folder and writes that folder's absolute
# path into its httpd.conf. Usage: stubs/new-install.sh FOLDER
set -e
src="$(cd "$(dirname "$0")" && pwd)/install"
mkdir -p "$1"
dest="$(cd "$1" && pwd)"
cp -R "$src/." "$dest/"
mkdir -p "$dest/apache/Apache24/logs" "$dest/www"
sed -i "s|@BASE@|$dest|g" "$dest/config/apache/httpd.conf"
chmod 755 "$dest" "$dest"/apache/*/bin/httpd.exe "$dest"/php/*/php-cgi.exe
