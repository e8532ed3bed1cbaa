#!/bin/sh
# Stand-in for the update server (not the real one): builds the installation package, the update
# manifest and the update packages from content/ and Launcher.cs into $WWW, then serves them with
# a plain static file server on 127.0.0.1:8765, the HttpServer setting, unless it already runs.
set -e
here=$(cd "$(dirname "$0")" && pwd)
www=${WWW:-${TMPDIR:-/tmp}/updater-server}
listening() { python3 -c "import socket; socket.create_connection(('127.0.0.1', 8765), 1)" 2>/dev/null; }
if listening; then
    exit 0
fi
rm -rf "$www" "$www.build"
mkdir -p "$www/install" "$www/updates"
cp -r "$here/content" "$www.build"
mcs -nologo -out:"$www.build/install/Launcher/Launcher.exe" "$here/Launcher.cs"
(cd "$www.build/install" && python3 -m zipfile -c "$www/install/install.zip" *)
cp "$www.build/updates/update.json" "$www/updates/"
for dir in "$www.build"/updates/*/; do
    name=$(basename "$dir")
    (cd "$www.build/updates" && python3 -m zipfile -c "$www/updates/$name.zip" "$name")
done
nohup python3 -m http.server --bind 127.0.0.1 8765 --directory "$www" >"$www.log" 2>&1 &
until listening; do
    sleep 0.2
done
