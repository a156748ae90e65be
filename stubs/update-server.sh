#!/usr/bin/env bash
# Stand-in for the update server: a folder of static files, stubs/www/<port>, served by python3's
# http.server on 127.0.0.1. Builds the stand-in app (stubs/StandInApp) as build <build>, zips it and
# writes manifest.json; then serves the folder, unless a server already answers on the port, which
# from then on hands out the new build.
set -euo pipefail
build=${1:?usage: stubs/update-server.sh <build> [port]}
port=${2:-8085}
here=$(cd "$(dirname "$0")" && pwd)
www=$here/www/$port
out=$(mktemp -d)
mkdir -p "$www"
dotnet build "$here/StandInApp" -c Release -nologo -v q -p:Version="$build.0.0" -o "$out" >&2
python3 -m zipfile -c "$www/app.zip" "$out/StandInApp.dll"
rm -rf "$out"
cat > "$www/manifest.json" <<JSON
{"ServiceAssembly": "StandInApp.dll", "ServiceProcedureType": "StandInApp.Procedure", "BuildNumber": $build, "Archive": "app.zip"}
JSON
if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  echo "build $build published to the server on port $port"
  exit 0
fi
echo "serving build $build on http://127.0.0.1:$port/"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$www"
